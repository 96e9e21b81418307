using System.Collections.Immutable;
using Avalonia.Threading;
using Tortarix.Catalog.Patterns;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Chord placement shared by the melody receivers: voice-leading a chord against the notes before
/// the insert point, breaking it into an arpeggio, and auditioning it.
/// </summary>
internal static class MelodyReceiverHelper
{
    /// <summary>Auditions have no transport tempo, so they play at 120 bpm (480 ticks a half second).</summary>
    private const double AuditionMsPerTick = 500.0 / 480;

    /// <summary>
    /// Voices the chord in <paramref name="octave"/>, then, when the pattern has notes starting
    /// before <paramref name="tick"/>, picks the inversion (within an octave either way) whose
    /// average pitch is nearest the last of them, so chord changes move as little as possible.
    /// The nudge then moves the result a whole octave.
    /// </summary>
    public static ImmutableArray<Note> VoiceLeadChord(Chord chord, long tick, Pattern? pattern, int octave,
        OctaveNudge nudge = OctaveNudge.None)
    {
        var midis = chord.Voicing(octave).Select(n => n.MidiNote).ToArray();
        var previous = pattern?.Events.Where(n => n.StartTick < tick).ToList();
        if (previous is { Count: > 0 } && midis.Length > 0)
        {
            var lastStart = previous.Max(n => n.StartTick);
            var target = previous.Where(n => n.StartTick == lastStart).Average(n => n.MidiNote);
            int[]? best = null;
            var bestDistance = double.MaxValue;
            for (var shift = -12; shift <= 12; shift += 12)
            {
                var voicing = midis.Select(m => m + shift).ToArray();
                for (var inversion = 0; inversion < midis.Length; inversion++)
                {
                    var distance = Math.Abs(voicing.Average() - target);
                    if (distance < bestDistance && voicing.All(m => m is >= 0 and <= 127))
                    {
                        bestDistance = distance;
                        best = voicing.ToArray();
                    }
                    // Next inversion: the lowest tone goes up an octave.
                    Array.Sort(voicing);
                    voicing[0] += 12;
                }
            }
            midis = best ?? midis;
        }
        return [.. midis.Select(m => Note.FromMidi(Math.Clamp(m + 12 * (int)nudge, 0, 127))).OrderBy(n => n.MidiNote)];
    }

    /// <summary>
    /// One chord tone per step of the pattern, each <paramref name="noteDuration"/> long from
    /// <paramref name="tick"/>. A step's degree indexes the voiced chord tones, wrapping into the
    /// octaves above and below; the pattern's octave offsets cycle along the steps. A pattern with
    /// no degrees plays the tones once upward.
    /// </summary>
    public static NoteEvent[] ExpandArpeggio(Chord chord, ArpeggioPatternDefinition pattern, long tick, long noteDuration,
        int octave, float velocity, Pattern? existing, OctaveNudge nudge)
    {
        var tones = VoiceLeadChord(chord, tick, existing, octave, nudge);
        if (tones.IsEmpty || noteDuration <= 0) return [];
        var degrees = pattern.Degrees.IsDefaultOrEmpty ? [.. Enumerable.Range(0, tones.Length)] : pattern.Degrees;
        var offsets = pattern.OctaveOffsets;
        var notes = new NoteEvent[degrees.Length];
        for (var i = 0; i < degrees.Length; i++)
        {
            var degree = degrees[i];
            var index = ((degree % tones.Length) + tones.Length) % tones.Length;
            var wrap = (int)Math.Floor(degree / (double)tones.Length);
            var shift = offsets.IsDefaultOrEmpty ? 0 : offsets[i % offsets.Length];
            var midi = Math.Clamp(tones[index].MidiNote + 12 * (wrap + shift), 0, 127);
            notes[i] = new NoteEvent(Note.FromMidi(midi), tick + i * noteDuration, noteDuration, velocity);
        }
        return notes;
    }

    /// <summary>
    /// Plays the chord as it would be inserted at <paramref name="tick"/>, without touching the
    /// pattern: its root alone, the chord, or the arpeggio step by step.
    /// </summary>
    public static void PreviewInContext(Chord chord, long duration, Pattern? pattern, long tick, IMidiOutput? output,
        int trackId, string instrumentId, int octave, ArpeggioPatternDefinition? arpeggioPattern, bool rootOnly)
    {
        if (output is null || string.IsNullOrEmpty(instrumentId)) return;
        var voiced = VoiceLeadChord(chord, tick, pattern, octave);
        if (voiced.IsEmpty) return;
        if (rootOnly)
        {
            var root = voiced.First(n => n.Pitch == chord.Root);
            output.NoteOn(trackId, instrumentId, root.MidiNote, 0.8f, Articulation.Sustain, duration);
            return;
        }
        if (arpeggioPattern is null)
        {
            foreach (var n in voiced)
                output.NoteOn(trackId, instrumentId, n.MidiNote, 0.8f, Articulation.Sustain, duration);
            return;
        }
        foreach (var n in ExpandArpeggio(chord, arpeggioPattern, tick, duration, octave, 0.8f, pattern, OctaveNudge.None))
        {
            var note = n;
            DispatcherTimer.RunOnce(
                () => output.NoteOn(trackId, instrumentId, note.MidiNote, note.Velocity, Articulation.Sustain, note.DurationTicks),
                TimeSpan.FromMilliseconds(Math.Max(1, (note.StartTick - tick) * AuditionMsPerTick)));
        }
    }
}
