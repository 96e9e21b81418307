/*
 * Reshapes a melody's pitches to follow a phrase contour while keeping each note's timing and
 * velocity. Apply maps each note's start position in the phrase to a contour value, scales it into
 * the MIDI range, and passes that target, with the chord active at the note, to
 * FindNearestScaleTone. The output has the same length and order as the input, and a note whose
 * pitch is unchanged is returned as is.
 */
namespace Tortarix.Generative.Transforms;

using Tortarix.Generative.Contour;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Scale = Tortarix.Theory.Scales.Scale;

/// <summary>
/// Applies a phrase contour target pitch to each note while retaining
/// the original rhythm and velocity. Preserves scale constraint.
/// </summary>
public sealed class ContourShapeTransform(PhraseContour contour) : INoteTransform
{
    public IReadOnlyList<NoteEvent> Apply(IReadOnlyList<NoteEvent> notes, TransformContext context)
    {
        if (notes.Count == 0 || context.LengthTicks <= 0)
        {
            return notes;
        }

        Scale scale = context.Scale;
        NoteEvent[] output = new NoteEvent[notes.Count];

        for (int i = 0; i < notes.Count; i++)
        {
            NoteEvent note = notes[i];

            // Target MIDI determined by the contour's progress
            float normalized = (float)note.StartTick / context.LengthTicks;
            float value = contour.SampleAt(normalized);
            // With LowMidi 48 and HighMidi 72, a note at tick 480 of a 1920-tick phrase samples
            // the contour at 0.25, and a sample of 0.5 gives a target of 60.
            float target = context.LowMidi + value * (context.HighMidi - context.LowMidi);

            // With no progression there is no chord, so ties between scale tones are not broken by
            // chord membership.
            Chord? chord = context.Progression.Count > 0
                ? HarmonicSlot.ActiveChordAt(context.Progression, note.StartTick)
                : null;
            // Finding the nearest scale tone (clamping within range)
            Note snapped = FindNearestScaleTone(target, scale, context.LowMidi, context.HighMidi, chord);
            output[i] = snapped.Equals(note.Note)
                ? note
                : note with { Note = snapped };
        }

        return output;
    }

    private static Note FindNearestScaleTone(float targetMidi, Scale scale, int lowMidi, int highMidi, Chord? chord)
    {
        var chordPitches = chord?.PitchClasses();
        Note best = default;
        float bestDistance = float.MaxValue;
        bool bestIsChordTone = false;

        // Scan the octaves around the range to find scale tones, prefer pitch near contour target
        int minOctave = lowMidi / 12 - 2;
        int maxOctave = highMidi / 12;

        for (int octave = minOctave; octave <= maxOctave; octave++)
        {
            foreach (Note candidate in scale.NotesInRange(octave, octave))
            {
                int midi = candidate.MidiNote;
                // Candidates outside the range are dropped, so the chosen pitch stays within
                // LowMidi and HighMidi.
                if (midi < lowMidi || midi > highMidi)
                {
                    continue;
                }

                float distance = MathF.Abs(midi - targetMidi);
                bool isChordTone = chordPitches?.Contains(candidate.Pitch) ?? false;

                // On a tie, a chord tone replaces a non-chord tone; otherwise the first candidate
                // found stays. For a target of 61.5, with scale tones 60 and 62 and 62 in the
                // chord, 62 wins.
                if (distance < bestDistance || (distance == bestDistance && isChordTone && !bestIsChordTone))
                {
                    best = candidate;
                    bestDistance = distance;
                    bestIsChordTone = isChordTone;
                }
            }
        }

        return best;
    }
}
