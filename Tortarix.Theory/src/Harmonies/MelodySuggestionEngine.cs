using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;

namespace Tortarix.Theory.Harmonies;

/// <summary>
/// Rates all 12 pitch classes as next-melody-note suggestions based on
/// proximity to the current note and key membership.
/// </summary>
public static class MelodySuggestionEngine
{
    /// <summary>Default melody rating table: in-key notes within a fourth are Good.</summary>
    public static MelodyRatingTable DefaultTable => new(MaxGoodInterval: 5, AllowChromaticNeighbors: true);

    /// <summary>
    /// Rates all 12 pitch classes as next-note suggestions using the default rules:
    /// in-key notes within a perfect fourth (5 semitones) of the last note are
    /// <see cref="SuggestionRating.Good"/>; those further away are
    /// <see cref="SuggestionRating.Neutral"/>; out-of-key notes within 1 semitone
    /// are <see cref="SuggestionRating.Neutral"/> (chromatic neighbors); all other
    /// out-of-key notes are <see cref="SuggestionRating.Poor"/>.
    /// </summary>
    public static Dictionary<PitchClass, SuggestionRating> Rate(
        MusicalKey key,
        PitchClass lastNote)
    {
        var result = new Dictionary<PitchClass, SuggestionRating>(12);
        var scale = key.Scale;

        for (int semi = 0; semi < 12; semi++)
        {
            var pc = (PitchClass)semi;
            // Adding 12 before the second modulo keeps the result in 0–11, because C# % is
            // negative for a negative left side.
            int rawDist = ((semi - (int)lastNote) % 12 + 12) % 12;
            // Distance is the shorter way round the octave, 0–6, e.g. from B (11) to C (0): raw 1
            // → 1, from C to A: raw 9 → 3.
            int dist = Math.Min(rawDist, 12 - rawDist);

            SuggestionRating rating;
            if (scale.Contains(pc))
            {
                // In-key: Good if within a fourth, Neutral otherwise
                rating = dist <= 5 ? SuggestionRating.Good : SuggestionRating.Neutral;
            }
            else
            {
                // Out-of-key: chromatic-neighbor rule, else Poor
                rating = dist == 1 ? SuggestionRating.Neutral : SuggestionRating.Poor;
            }

            result[pc] = rating;
        }

        return result;
    }

    /// <summary>
    /// Rates all 12 pitch classes as next-note suggestions using a custom
    /// <see cref="MelodyRatingTable"/> that controls interval thresholds and
    /// chromatic-neighbor behaviour.
    /// </summary>
    public static Dictionary<PitchClass, SuggestionRating> Rate(
        MusicalKey key,
        PitchClass lastNote,
        MelodyRatingTable table)
    {
        var result = new Dictionary<PitchClass, SuggestionRating>(12);
        var scale = key.Scale;

        for (int semi = 0; semi < 12; semi++)
        {
            var pc = (PitchClass)semi;
            int rawDist = ((semi - (int)lastNote) % 12 + 12) % 12;
            int dist = Math.Min(rawDist, 12 - rawDist);

            SuggestionRating rating;
            if (scale.Contains(pc))
            {
                // A MaxGoodInterval of 6 or more makes every in-key note Good, since dist never
                // exceeds 6; a negative one makes all Neutral.
                rating = dist <= table.MaxGoodInterval
                    ? SuggestionRating.Good
                    : SuggestionRating.Neutral;
            }
            else
            {
                // The lastNote itself is never out-of-key-Neutral via this branch because its dist
                // is 0.
                rating = (table.AllowChromaticNeighbors && dist == 1)
                    ? SuggestionRating.Neutral
                    : SuggestionRating.Poor;
            }

            result[pc] = rating;
        }

        return result;
    }
}
