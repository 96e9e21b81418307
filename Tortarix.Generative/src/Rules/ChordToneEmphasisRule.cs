namespace Tortarix.Generative.Rules;

/// <summary>
/// Scores notes based on whether they are chord tones and on beat strength.
/// Chord tones on strong beats score highest; non-chord tones score poorly, especially on strong beats.
/// This encodes the principle that melody should highlight the harmony.
/// </summary>
public sealed class ChordToneEmphasisRule : IMelodyRule
{
    public string Name => "Chord Tone Emphasis";

    public float Score(NoteCandidate candidate, MelodyState state)
    {
        if (state.CurrentChord is null)
        {
            // No chord context; no opinion.
            return 0f;
        }

        // BeatStrength 0 is the strongest position and 1 the next; any other value is treated as
        // weak.
        bool strongBeat = candidate.BeatStrength == 0;
        bool mediumBeat = candidate.BeatStrength == 1;

        if (candidate.IsChordTone)
        {
            // Reward chord tones, strongly on strong beats.
            if (strongBeat) return 1.0f;
            // Chord tones always score positive, falling 1.0, 0.5, 0.2 as the beat weakens.
            if (mediumBeat) return 0.5f;
            return 0.2f;
        }
        else
        {
            // Penalize non-chord tones, especially on strong beats.
            if (strongBeat) return -0.6f;
            // A non-chord tone on a weak beat scores slightly positive, 0.1, so passing notes
            // between strong beats are not pushed out.
            if (mediumBeat) return -0.2f;
            return 0.1f;
        }
    }
}
