namespace Tortarix.Generative.Rules;

/// <summary>
/// Enforces classical leading-tone resolution. A leading tone (scale degree 7)
/// strongly prefers to resolve up by step to the tonic (scale degree 1). This
/// rule gives a strong positive boost to tonic candidates immediately after a
/// leading-tone note, making the resolution feel inevitable rather than just
/// statistically likely. The subdominant (degree 4) is nudged toward the
/// mediant (degree 3).
/// </summary>
public sealed class TendencyToneRule : IMelodyRule
{
    public string Name => "Tendency Tones";

    public float Score(NoteCandidate candidate, MelodyState state)
    {
        if (!state.PreviousScaleDegree.HasValue)
        {
            return 0f;
        }

        int prev = state.PreviousScaleDegree.Value;
        int candidateDegree = candidate.ScaleDegree;

        // Only degree 1 after degree 7 gets the full reward, whatever octave or direction the move
        // takes.
        if (prev == 7 && candidateDegree == 1)
        {
            // Perfect resolution: leading tone -> tonic
            return 1.0f;
        }

        // Every other move after the leading tone, including a repeat, is penalised the same.
        if (prev == 7)
        {
            // Leading tone should NOT linger; penalise everything else
            return -0.3f;
        }

        // Degree 3 after degree 4 is rewarded regardless of register, so an upward leap into
        // degree 3 also scores 0.8.
        if (prev == 4 && candidateDegree == 3)
        {
            // Subdominant tends down by step to the mediant, but less strongly
            return 0.8f;
        }

        // Leaving degree 4 anywhere else costs only a little, much less than leaving degree 7.
        if (prev == 4)
        {
            return -0.1f;
        }

        // All other degrees are neutral, and so is the first note, which has no previous degree.
        return 0f;
    }
}
