namespace Tortarix.Generative.Rules;

using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

/// <summary>Penalises leaps that are not resolved by a step in the opposite direction.</summary>
public sealed class LeapResolutionRule : IMelodyRule
{
    public string Name => "Leap Resolution";

    public float Score(NoteCandidate candidate, MelodyState state)
    {
        if (!state.PreviousNote.HasValue || !state.LeapSemitones.HasValue)
        {
            return 0f;
        }

        var leap = state.LeapSemitones.Value;
        var isLeapAscending = leap > 0;
        var isLeapDescending = leap < 0;
        // Four semitones (a major third) is the smallest interval treated as a leap; smaller
        // previous intervals return 0 and leave step preference to other rules.
        var isLeap = Math.Abs(leap) >= 4;

        if (!isLeap)
        {
            return 0f; // no leap to resolve
        }

        // Signed delta from the previous note; its sign is compared against the leap's sign, so a
        // repeated pitch (delta 0) never counts as resolving.
        var candidateDelta = candidate.Note.MidiNote - state.PreviousNote!.Value.MidiNote;
        var resolvesLeap = (isLeapAscending && candidateDelta < 0) || (isLeapDescending && candidateDelta > 0);
        var isStep = Math.Abs(candidateDelta) <= 2;

        if (resolvesLeap && isStep)
        {
            return 1f; // perfect resolution
        }

        if (resolvesLeap)
        {
            return 0.3f; // partial resolution
        }

        // A step in the same direction scores 0.1; anything larger that does not reverse direction
        // scores -0.5.
        return isStep ? 0.1f : -0.5f; // step is fine but doesn't resolve, large leap continues is bad
    }
}

/// <summary>
/// Rewards notes that stay within a comfortable register, penalising notes
/// that jump dramatically outside the recent melodic range.
/// </summary>
public sealed class RangeConstraintRule : IMelodyRule
{
    public string Name => "Range Constraint";

    public float Score(NoteCandidate candidate, MelodyState state)
    {
        if (state.GeneratedNotes.Count == 0)
        {
            return 0f;
        }

        var midi = candidate.Note.MidiNote;
        var min = int.MaxValue;
        var max = int.MinValue;
        long sum = 0;

        foreach (var note in state.GeneratedNotes)
        {
            var n = note.MidiNote;
            if (n < min)
            {
                min = n;
            }

            if (n > max)
            {
                max = n;
            }

            sum += n;
        }

        // Average of all placed notes, not a recent window, so the comfortable centre drifts
        // slowly as the melody grows.
        var avg = (float)sum / state.GeneratedNotes.Count;
        var currentRange = max - min;

        // If the melody already has a wide range, discourage widening it further
        if (currentRange > 24)
        {
            if (midi < min || midi > max)
            {
                return -0.8f; // strongly discourage expanding an already wide range
            }
        }

        // Reward notes near the running average (comfortable centre)
        float distFromAvg = Math.Abs(midi - avg);

        // Within half an octave of the average earns 0.3, within an octave is neutral, beyond is
        // -0.4. Example: average 64.5 and candidate 72 gives 7.5, scoring 0.
        if (distFromAvg <= 6)
        {
            return 0.3f;
        }

        if (distFromAvg <= 12)
        {
            return 0f;
        }

        return -0.4f; // far from comfortable centre
    }
}

/// <summary>Penalises repeated pitches.</summary>
public sealed class RepetitionAvoidanceRule : IMelodyRule
{
    public string Name => "Repetition Avoidance";

    public float Score(NoteCandidate candidate, MelodyState state)
    {
        if (state.PreviousNote == null)
        {
            return 0f;
        }

        if (candidate.Note.MidiNote == state.PreviousNote.Value.MidiNote)
        {
            // ConsecutiveRepeats counts repeats already made, so the first repeat scores -0.3 and
            // each further one grows harsher, capping at -0.9.
            return state.ConsecutiveRepeats switch
            {
                0 => -0.3f,
                1 => -0.6f,
                _ => -0.9f,
            };
        }

        // Any pitch change gets a small bonus, so this rule always separates repeats from moves.
        return 0.2f;
    }
}
