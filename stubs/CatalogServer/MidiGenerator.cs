// Part of the catalog stand-in: answers the three MIDI generation calls by deriving notes from the
// request itself (its chords, key, tempo and prompt MIDI), with a random source seeded from the
// request, so the same request gives the same answer and a different one a different answer.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.CatalogServer;

internal static class MidiGenerator
{
    private const int Beat = 480;

    public static string Answer(string call, JsonObject request) => call switch
    {
        "chords" => Result(FromChords(request)),
        "prompt" => JsonSerializer.Serialize(new { outputs = FromPrompt(request).Select(m => new { midi = m }) }),
        "continuation" => Result(Continuation(request)),
        _ => throw new KeyNotFoundException($"No generation call '{call}'."),
    };

    private static string Result(string midi) => JsonSerializer.Serialize(new { midi });

    /// <summary>A bass line: each bar's chord (one token per bar) walked beat by beat over its own tones, root first.</summary>
    private static string FromChords(JsonObject request)
    {
        var chords = ParseChords((string)request["chords"]!);
        double bpm = (double)request["bpm"]!;
        double variety = (double?)request["variety"] ?? 0.5;
        var random = new Random((int?)request["seed"] ?? Seed(request));
        var notes = new List<NoteEvent>();
        for (int bar = 0; bar < chords.Count; bar++)
        {
            var tones = chords[bar].Voicing(2);
            for (int beat = 0; beat < 4; beat++)
            {
                long tick = (bar * 4 + beat) * Beat;
                var tone = beat == 0 ? tones[0] : tones[random.Next(Math.Min(3, tones.Length))];
                if (random.NextDouble() < variety * 0.5)
                {
                    notes.Add(new NoteEvent(tone, tick, Beat / 2, 0.8f));
                    notes.Add(new NoteEvent(tones[random.Next(tones.Length)], tick + Beat / 2, Beat / 2, 0.7f));
                }
                else
                    notes.Add(new NoteEvent(tone, tick, Beat, 0.8f));
            }
        }
        return Convert.ToBase64String(MidiExport.WriteNotes(notes, bpm));
    }

    /// <summary>
    /// Melodies in the requested key, tempo and metre over the requested chords (or I-V-vi-IV of
    /// the key): chord tones on strong beats, steps of the scale between them; more temperature,
    /// more leaps and eighths.
    /// </summary>
    private static IEnumerable<string> FromPrompt(JsonObject request)
    {
        var key = MusicalKey.Parse((string?)request["key"]) ?? MusicalKey.CMajor;
        double bpm = (string?)request["tempo"] switch
        {
            "very slow" => 60, "slow" => 80, "upbeat" => 124, "fast" => 150, _ => 100,
        };
        var metre = request["timeSignature"]?.AsArray().Select(n => (int)n!).ToArray();
        int beats = metre?[0] ?? 4;
        int beatTicks = metre is null ? Beat : 4 * Beat / metre[1];
        var chords = request["chords"] is JsonValue text ? ParseChords((string)text!) : [key.Triad(1), key.Triad(5), key.Triad(6), key.Triad(4)];
        double temperature = (double?)request["temperature"] ?? 0.7;
        var scale = key.Scale.NotesInRange(4, 6).Where(n => n.MidiNote is >= 60 and <= 84).ToList();
        int variations = Math.Clamp((int?)request["variations"] ?? 1, 1, 4);

        for (int v = 0; v < variations; v++)
        {
            var random = new Random(Seed(request) + v);
            var notes = new List<NoteEvent>();
            int position = scale.Count / 2;
            for (int bar = 0; bar < chords.Count; bar++)
            {
                var chordTones = chords[bar].PitchClasses();
                for (int beat = 0; beat < beats; beat++)
                {
                    long tick = (long)(bar * beats + beat) * beatTicks;
                    if (beat % 2 == 0)
                        position = Nearest(scale, position, n => chordTones.Contains(n.Pitch), random.Next(3) - 1);
                    else
                        position = Math.Clamp(position + (random.Next(2) == 0 ? -1 : 1) * (1 + (random.NextDouble() < temperature / 3 ? 1 : 0)), 0, scale.Count - 1);
                    if (random.NextDouble() < temperature * 0.3)
                    {
                        notes.Add(new NoteEvent(scale[position], tick, beatTicks / 2, 0.75f));
                        int next = Math.Clamp(position + 1, 0, scale.Count - 1);
                        notes.Add(new NoteEvent(scale[next], tick + beatTicks / 2, beatTicks / 2, 0.65f));
                    }
                    else
                        notes.Add(new NoteEvent(scale[position], tick, beatTicks, 0.75f));
                }
            }
            yield return Convert.ToBase64String(MidiExport.WriteNotes(notes, bpm, key));
        }
    }

    /// <summary>
    /// Develops the prompt's last motif (its last four notes): the motif is repeated, moved one
    /// step further through the prompt's own pitch classes each time (down instead of up now and
    /// then, with variety), until the span from startSec to endSec is filled. Starts at tick 0.
    /// </summary>
    private static string Continuation(JsonObject request)
    {
        var prompt = MidiImport.ReadFromBytes(Convert.FromBase64String((string)request["prompt"]!));
        var notes = prompt.Tracks.SelectMany(t => t.Notes).OrderBy(n => n.StartTick).ToList();
        double seconds = (double)request["endSec"]! - (double)request["startSec"]!;
        long length = (long)(seconds * prompt.Bpm / 60 * Beat);
        var result = new List<NoteEvent>();
        if (notes.Count > 0 && length > 0)
        {
            var motif = notes.TakeLast(4).ToList();
            long motifStart = motif[0].StartTick;
            long span = Math.Max(Beat, motif.Max(n => n.EndTick) - motifStart);
            var pitches = notes.Select(n => (int)n.Note.Pitch).Distinct().Order().ToList();
            var random = new Random(Seed(request));
            double variety = (double?)request["variety"] ?? 0.5;
            int steps = 0;
            for (long offset = 0; offset < length; offset += span)
            {
                steps += random.NextDouble() < variety * 0.4 ? -1 : 1;
                foreach (var note in motif)
                {
                    long tick = offset + note.StartTick - motifStart;
                    if (tick >= length) break;
                    result.Add(note with { Note = Step(note.Note, steps, pitches), StartTick = tick, DurationTicks = Math.Min(note.DurationTicks, length - tick) });
                }
            }
        }
        return Convert.ToBase64String(MidiExport.WriteNotes(result, prompt.Bpm, prompt.Key));
    }

    /// <summary>The note moved by a number of steps through the given pitch classes (0..11, ascending).</summary>
    private static Note Step(Note note, int steps, List<int> pitches)
    {
        int midi = note.MidiNote;
        for (int i = 0; i < Math.Abs(steps); i++)
            do midi += Math.Sign(steps); while (!pitches.Contains(((midi % 12) + 12) % 12));
        return Note.FromMidi(Math.Clamp(midi, 0, 127));
    }

    /// <summary>The index of the note matching the test nearest to the position (ties toward the given direction).</summary>
    private static int Nearest(List<Note> scale, int position, Func<Note, bool> fits, int direction)
    {
        for (int distance = 0; distance < scale.Count; distance++)
            foreach (int candidate in direction >= 0 ? [position + distance, position - distance] : new[] { position - distance, position + distance })
                if (candidate >= 0 && candidate < scale.Count && fits(scale[candidate])) return candidate;
        return position;
    }

    /// <summary>
    /// Chords written one token per bar: a root (C, C#, D, Eb, E, F, F#, G, Ab, A, Bb, B) and a
    /// quality (M, m, 7, m7, M7, m7b5, sus2, sus4, dim, dim0).
    /// </summary>
    internal static List<Chord> ParseChords(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(token =>
        {
            int rootLength = token.Length > 1 && token[1] is '#' or 'b' ? 2 : 1;
            var root = MusicalKey.Parse(token[..rootLength] + " Major")?.Scale.Root
                       ?? throw new FormatException($"'{token}' names no chord root.");
            var quality = token[rootLength..] switch
            {
                "M" or "" => ChordQuality.Major,
                "m" => ChordQuality.Minor,
                "7" => ChordQuality.Dominant7,
                "m7" => ChordQuality.Minor7,
                "M7" => ChordQuality.Major7,
                "m7b5" => ChordQuality.HalfDiminished7,
                "sus2" => ChordQuality.Sus2,
                "sus4" => ChordQuality.Sus4,
                "dim" => ChordQuality.Diminished,
                "dim0" => ChordQuality.Diminished7,
                var other => throw new FormatException($"'{other}' names no chord quality."),
            };
            return Chord.OfQuality(root, quality);
        }).ToList();

    /// <summary>A seed that stays the same for the same request text.</summary>
    private static int Seed(JsonObject request)
    {
        uint hash = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(request.ToJsonString()))
            hash = (hash ^ b) * 16777619;
        return (int)hash;
    }
}
