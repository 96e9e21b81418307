namespace Tortarix.Generative.Transforms;

using System.Collections.Immutable;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Scale = Tortarix.Theory.Scales.Scale;

/// <summary>
/// Snap all notes to chord tones, with passing tone detection and smooth voice leading
/// </summary>
public sealed class ChordToneLockTransform(ChordToneLockOptions? options = null) : INoteTransform
{
    private readonly ChordToneLockOptions _options = options ?? new ChordToneLockOptions();

    /// <summary>
    /// Returns a new array of the same length and order; notes with no active chord, or already on
    /// a chord tone, pass through unchanged.
    /// </summary>
    public IReadOnlyList<NoteEvent> Apply(IReadOnlyList<NoteEvent> notes, TransformContext context)
    {
        // With no notes or no progression there is nothing to lock, so the input list itself is
        // returned.
        if (notes.Count == 0 || context.Progression.Count == 0)
        {
            return notes;
        }

        NoteEvent[] output = new NoteEvent[notes.Count];
        for (int i = 0; i < notes.Count; i++)
        {
            NoteEvent note = notes[i];
            Chord? chord = HarmonicSlot.ActiveChordAt(context.Progression, note.StartTick);
            if (chord is null)
            {
                output[i] = note;
                continue;
            }

            var chordPitches = chord.PitchClasses();
            if (chordPitches.Contains(note.Note.Pitch))
            {
                output[i] = note;
                continue;
            }

            // Short note that fits between two chord tones → keep it as a passing tone
            if (_options.AllowPassingTones && IsPassingTone(i, notes, chordPitches, context.Scale))
            {
                output[i] = note;

                continue;
            }

            // The raw previous input note is passed, not its snapped output, so tie-breaking
            // follows the original melody's motion.
            output[i] = SnapToChordTone(note, chord, i > 0 ? notes[i - 1] : null);
        }

        return output;
    }

    /// <summary>
    /// A passing tone must be short, have neighbours on both sides, sit between two chord tones of
    /// this note's chord, and lie within two semitones of each neighbour.
    /// </summary>
    private bool IsPassingTone(int index, IReadOnlyList<NoteEvent> notes, ImmutableArray<PitchClass> chordPitches, Scale scale)
    {
        NoteEvent note = notes[index];
        if (note.DurationTicks > _options.PassingToneMaxDuration)
        {
            return false;
        }

        // The first and last notes lack a neighbour on one side, so they are never passing tones.
        if (index == 0 || index == notes.Count - 1)
        {
            return false;
        }

        NoteEvent prev = notes[index - 1];
        NoteEvent next = notes[index + 1];

        // Determine whether the previous and next one are chord tones first
        if (!chordPitches.Contains(prev.Note.Pitch) ||
            !chordPitches.Contains(next.Note.Pitch))
        {
            return false;
        }

        // Passing tone is a scale step (1~2 halftones) from both the previous and the succeeding pitch
        int stepPrev = Math.Abs(note.MidiNote - prev.MidiNote);
        int stepNext = Math.Abs(note.MidiNote - next.MidiNote);

        return stepPrev <= 2 && stepNext <= 2;
    }

    /// <summary>
    /// Searches up to six semitones each way, which covers every pitch class, so any chord reaches
    /// a tone unless the MIDI 0-127 bounds cut the search off.
    /// </summary>
    private static NoteEvent SnapToChordTone(NoteEvent note, Chord chord, NoteEvent? previous)
    {
        var chordPitches = chord.PitchClasses();
        Note best = note.Note;
        int bestDelta = int.MaxValue;

        // Find the nearest chord tone
        for (int d = -6; d <= 6; d++)
        {
            int candidate = note.MidiNote + d;
            if (candidate is < 0 or > 127)
            {
                continue;
            }

            Note n = Note.FromMidi(candidate);
            if (!chordPitches.Contains(n.Pitch))
            {
                continue;
            }

            int abs = Math.Abs(d);
            // Candidates run from -6 upward, so on a tie with no previous note or no motion the
            // lower tone is kept.
            if (abs < bestDelta)
            {
                bestDelta = abs;
                best = n;
            }
            else if (abs == bestDelta && previous is not null)
            {
                // On a tie, follow the direction of motion from the previous note
                int prevDir = Math.Sign(note.MidiNote - previous.Value.MidiNote);
                // For example, a rise from 60 to 63 gives prevDir +1, so a tie between 62 and 64
                // picks 64.
                if (prevDir != 0 && Math.Sign(d) == prevDir)
                {
                    best = n;
                }
            }
        }

        if (best.Equals(note.Note))
        {
            return note;
        }

        return note with { Note = best };
    }
}
