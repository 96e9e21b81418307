/*
 * Turns a chord progression into bass note events in one of five styles, with any unlisted style
 * falling back to plain root notes and an empty progression giving an empty list. Root,
 * root-fifth, octave and arpeggio styles work slot by slot with fixed rules, while the walking
 * style steps through eighth notes, drawing on a pool of scale notes and carrying the previous
 * note across chord changes. Every note gets velocity 0.8, and only the walking style reads the
 * song length, key or random source.
 */
using System.Collections.Immutable;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Midi;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Bass;

public static class BassPatternGenerator
{
    /// <summary>
    /// Octave handed to every Note built here; the MIDI bounds only filter the walking style's pool
    /// of scale notes.
    /// </summary>
    private const int BassOctave = 3;
    private const int BassLowMidi = 48;
    private const int BassHighMidi = 79;

    public static List<NoteEvent> Generate(
        IReadOnlyList<HarmonicSlot> chords,
        BassPatternType patternType,
        long lengthTicks,
        MusicalKey? key = null,
        Random? random = null)
    {
        if (chords.Count == 0)
        {
            return [];
        }

        return patternType switch
        {
            BassPatternType.RootNotes => GenerateRootNotes(chords),
            BassPatternType.RootFifth => GenerateRootFifth(chords),
            BassPatternType.Octave => GenerateOctave(chords),
            BassPatternType.Walking => GenerateWalking(chords, lengthTicks, key, random ?? new Random()),
            BassPatternType.Arpeggio => GenerateArpeggio(chords),
            _ => GenerateRootNotes(chords)
        };
    }

    /// <summary>
    /// Takes the chord's interval at index 2 when there are at least three intervals, otherwise
    /// adds 7 semitones to the root, wrapping modulo 12; for example a root value of 9 plus 7 gives
    /// 16, which wraps to 4.
    /// </summary>
    private static PitchClass FifthOf(Chord chord) =>
        chord.Intervals.Length >= 3
            ? (PitchClass)(((int)chord.Root + chord.Intervals[2]) % 12)
            : (PitchClass)(((int)chord.Root + 7) % 12);

    private static List<NoteEvent> GenerateArpeggio(IReadOnlyList<HarmonicSlot> chords)
    {
        var notes = new List<NoteEvent>();

        foreach (var slot in chords)
        {
            var pitches = slot.Chord.PitchClasses();
            var n = pitches.Length;

            // Splits the slot evenly among the chord tones, and the last tone takes the remainder:
            // 1000 ticks over 3 tones gives 333, 333 and 334. The floor of 1 keeps starts one tick
            // apart when there are more tones than ticks.
            var subdivision = slot.DurationTicks / n;
            if (subdivision < 1)
            {
                subdivision = 1;
            }

            for (var i = 0; i < n; i++)
            {
                var note = new Note(pitches[i], BassOctave);
                var start = slot.StartTick + i * subdivision;
                var duration = i == n - 1
                    ? slot.DurationTicks - (i * subdivision)
                    : subdivision;

                notes.Add(new NoteEvent(note, start, duration, 0.8f));
            }
        }

        return notes;
    }

    private static List<NoteEvent> GenerateOctave(IReadOnlyList<HarmonicSlot> chords)
    {
        var notes = new List<NoteEvent>(chords.Count * 2);

        foreach (var slot in chords)
        {
            var halfDuration = slot.DurationTicks / 2;
            var root = new Note(slot.Chord.Root, BassOctave);

            // A slot whose half is under 240 ticks holds one root for its whole length instead of
            // splitting; a 960-tick slot splits into a root and an octave-up root of 480 ticks
            // each.
            if (halfDuration < 240)
            {
                notes.Add(new NoteEvent(root, slot.StartTick, slot.DurationTicks, 0.8f));
                continue;
            }

            notes.Add(new NoteEvent(root, slot.StartTick, halfDuration, 0.8f));

            var octaveUp = new Note(slot.Chord.Root, BassOctave + 1);
            notes.Add(new NoteEvent(octaveUp, slot.StartTick + halfDuration, halfDuration, 0.8f));
        }

        return notes;
    }

    private static List<NoteEvent> GenerateRootFifth(IReadOnlyList<HarmonicSlot> chords)
    {
        var notes = new List<NoteEvent>(chords.Count * 2);

        foreach (var slot in chords)
        {
            var halfDuration = slot.DurationTicks / 2;
            var root = new Note(slot.Chord.Root, BassOctave);

            // Same split rule as the octave style, but the second half plays the chord's fifth in
            // the same octave.
            if (halfDuration < 240)
            {
                notes.Add(new NoteEvent(root, slot.StartTick, slot.DurationTicks, 0.8f));
                continue;
            }

            notes.Add(new NoteEvent(root, slot.StartTick, halfDuration, 0.8f));

            var fifthPc = FifthOf(slot.Chord);
            var fifth = new Note(fifthPc, BassOctave);
            notes.Add(new NoteEvent(fifth, slot.StartTick + halfDuration, halfDuration, 0.8f));
        }

        return notes;
    }

    private static List<NoteEvent> GenerateRootNotes(IReadOnlyList<HarmonicSlot> chords)
    {
        var notes = new List<NoteEvent>(chords.Count);

        foreach (var slot in chords)
        {
            var rootNote = new Note(slot.Chord.Root, BassOctave);
            notes.Add(new NoteEvent(rootNote, slot.StartTick, slot.DurationTicks, 0.8f));
        }

        return notes;
    }

    private static List<NoteEvent> GenerateWalking(
        IReadOnlyList<HarmonicSlot> chords,
        long lengthTicks,
        MusicalKey? key,
        Random random)
    {
        var notes = new List<NoteEvent>();
        // Without a key, the walk draws on C major.
        var scale = key?.Scale ?? Scale.Major(PitchClass.C);
        var scaleNotes = new List<Note>();

        // Collects scale notes from three octaves starting at the bass octave, keeping only those
        // whose MIDI number falls within the bass bounds.
        for (var octave = BassOctave; octave <= BassOctave + 2; octave++)
        {
            var inRange = scale.NotesInRange(octave, octave);
            foreach (var note in inRange)
            {
                if (note.MidiNote >= BassLowMidi && note.MidiNote <= BassHighMidi)
                {
                    scaleNotes.Add(note);
                }
            }
        }

        if (scaleNotes.Count == 0)
        {
            return GenerateRootNotes(chords);
        }

        const long eighthNote = 480;

        Note? lastNote = null;

        foreach (var slot in chords)
        {
            var chordPitchClasses = slot.Chord.PitchClasses();
            // Counts whole 480-tick steps in the slot, so 1920 ticks gives 4; a slot shorter than
            // one step still gets a single step.
            var eighthsInSlot = (int)(slot.DurationTicks / eighthNote);
            if (eighthsInSlot < 1)
            {
                eighthsInSlot = 1;
            }

            for (var i = 0; i < eighthsInSlot; i++)
            {
                var startTick = slot.StartTick + (i * eighthNote);
                // Steps that would start at or past the song length are dropped, and the last one
                // is shortened to end at it.
                if (startTick >= lengthTicks)
                {
                    break;
                }

                var duration = Math.Min(eighthNote, lengthTicks - startTick);

                Note noteToPlay;
                // Each slot opens on its root, plays the fifth on the third step when it has at
                // least four steps, and otherwise moves from the previous note, which carries over
                // from the last slot.
                if (i == 0)
                {
                    noteToPlay = new Note(slot.Chord.Root, BassOctave);
                }
                else if (i == 2 && eighthsInSlot >= 4)
                {
                    var fifth = FifthOf(slot.Chord);
                    noteToPlay = new Note(fifth, BassOctave);
                }
                else
                {
                    noteToPlay = PickNeighborNote(
                        lastNote ?? new Note(slot.Chord.Root, BassOctave),
                        scaleNotes,
                        chordPitchClasses,
                        random);
                }

                notes.Add(new NoteEvent(noteToPlay, startTick, duration, 0.8f));
                lastNote = noteToPlay;
            }
        }

        return notes;
    }

    private static Note PickNeighborNote(
        Note current,
        List<Note> scaleNotes,
        ImmutableArray<PitchClass> chordPcs,
        Random random)
    {
        // Candidates are pool notes within 5 semitones of the current note, excluding its own
        // pitch; with none, the current note repeats. When some candidates are chord tones, one of
        // them is chosen 60% of the time, otherwise any candidate is picked uniformly.
        var close = scaleNotes
            .Where(n => Math.Abs(n.MidiNote - current.MidiNote) <= 5
                && n.MidiNote != current.MidiNote)
            .ToList();

        if (close.Count == 0)
        {
            return current;
        }

        var chordOnly = close.Where(n => chordPcs.Contains(n.Pitch)).ToList();

        if (chordOnly.Count > 0 && random.NextDouble() < 0.6)
        {
            return chordOnly[random.Next(chordOnly.Count)];
        }

        return close[random.Next(close.Count)];
    }
}
