namespace Tortarix.Generative.Rules;

/// <summary>
/// Strongly prefers notes that are a small step (1–2 semitones) from the
/// previous note, which is the foundation of most well-formed melodies.
/// </summary>
public sealed class StepwiseMotionRule : IMelodyRule
{
    public string Name => "Stepwise Motion";

    public float Score(NoteCandidate candidate, MelodyState state)
    {
        if (!state.PreviousNote.HasValue)
        {
            return 0f; // no opinion for the first note
        }

        // Compares absolute semitones, so direction and octave matter but scale membership does
        // not.
        int distance = Math.Abs(candidate.Note.MidiNote - state.PreviousNote.Value.MidiNote);

        // Steps of 1 or 2 score highest, thirds half as much, fourths to fifths slightly negative
        // and anything wider -1. Example: a move from 60 to 67 gives 7, scoring -0.2.
        return distance switch
        {
            0 => 0.2f,           // moderate: repeated notes are sometimes fine
            1 or 2 => 1.0f,      // strongly preferred: semitone/tone step
            3 or 4 => 0.5f,      // acceptable leaps
            5 or 6 or 7 => -0.2f,// discouraged: perfect fourths/fifths need preparation
            _ => -1.0f,          // strongly discouraged: large leaps surprise the listener
        };
    }
}
