using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Projects.Recommendations;

/// <summary>
/// Scores all 12 pitch classes by scale membership and stepwise motion.
/// </summary>
public sealed class CircleOfFifthsNoteRecommender
{
    /// <summary>
    /// Returns the 1-based scale degree of <paramref name="pitch"/> within
    /// <paramref name="scale"/>, or 0 if not a member.
    /// </summary>
    public static int FindDegree(Scale scale, PitchClass pitch)
    {
        // Degrees run from 1 to DegreeCount inclusive, so 0 is free to mean "not in the scale".
        for (var i = 1; i <= scale.DegreeCount; i++)
            if (scale.GetDegree(i) == pitch) return i;
        return 0;
    }

    /// <summary>
    /// Returns true if <paramref name="a"/> and <paramref name="b"/> are a chromatic half step apart.
    /// </summary>
    public static bool IsChromaticNeighbor(PitchClass a, PitchClass b)
    {
        // A difference of 11 covers the wrap between pitch classes 0 and 11, which are also a half
        // step apart.
        var diff = Math.Abs((int)a - (int)b);
        return diff == 1 || diff == 11;
    }

    /// <summary>
    /// Returns true if degrees <paramref name="fromDegree"/> and <paramref name="toDegree"/>
    /// are a step apart (±1 or ±(degreeCount - 1)).
    /// </summary>
    public static bool IsStepwise(int fromDegree, int toDegree, int degreeCount)
    {
        // The degreeCount - 1 case treats the last and first degrees as neighbours, e.g. degrees 7
        // and 1 in a seven-degree scale.
        var diff = Math.Abs(fromDegree - toDegree);
        return diff == 1 || diff == degreeCount - 1;
    }

    /// <summary>
    /// Promotes a suggestion rating one level (INVALID→VALID, VALID→STRONG).
    /// </summary>
    public static SuggestionRating Promote(SuggestionRating rating) => rating switch
    {
        SuggestionRating.Neutral        => SuggestionRating.Good,
        SuggestionRating.Poor      => SuggestionRating.Neutral,
        _                             => rating,
    };

    /// <summary>
    /// Rates all 12 pitch classes for <paramref name="key"/>, optionally promoting
    /// those that would continue stepwise motion from <paramref name="lastNote"/>.
    /// </summary>
    public static Dictionary<PitchClass, SuggestionRating> Rate(MusicalKey key, PitchClass? lastNote)
    {
        var result = new Dictionary<PitchClass, SuggestionRating>(12);
        var scale  = key.Scale;
        // A last note outside the scale gives degree 0, which turns off the stepwise promotion
        // below.
        var lastDegree = lastNote.HasValue ? FindDegree(scale, lastNote.Value) : 0;

        // Casting each index from 0 to 11 makes the result hold exactly twelve entries, one per
        // pitch class.
        for (var i = 0; i < 12; i++)
        {
            var pc     = (PitchClass)i;
            var degree = FindDegree(scale, pc);
            SuggestionRating rating;

            if (degree > 0)
            {
                rating = RateByFunction(degree, scale.IsMinor);
                // A degree is never stepwise from itself, so repeating the last note gets no
                // promotion; a Strong degree stays Strong.
                if (lastDegree > 0 && IsStepwise(lastDegree, degree, scale.DegreeCount))
                    rating = Promote(rating);
            }
            else if (lastNote.HasValue && IsChromaticNeighbor(lastNote.Value, pc))
            {
                // A chromatic neighbour outside the scale gets Valid without the function rating
                // and is never promoted.
                rating = SuggestionRating.Neutral;
            }
            else
            {
                rating = SuggestionRating.Poor;
            }

            result[pc] = rating;
        }
        return result;
    }

    /// <summary>
    /// Rates all 12 pitch classes by circle-of-fifths distance from <paramref name="from"/>:
    /// distance ≤2 → STRONG, ≤4 → VALID, else INVALID.
    /// </summary>
    public static Dictionary<PitchClass, SuggestionRating> RateByDistance(PitchClass from)
    {
        var result = new Dictionary<PitchClass, SuggestionRating>(12);
        for (var i = 0; i < 12; i++)
        {
            var pc   = (PitchClass)i;
            var dist = ChordSuggestionEngine.CircleOfFifthsDistance(from, pc);
            // Thresholds are inclusive: distance 2 is still Strong and 4 still Valid, so 5 and
            // above are Invalid.
            result[pc] = dist <= 2 ? SuggestionRating.Good
                       : dist <= 4 ? SuggestionRating.Neutral
                       :             SuggestionRating.Poor;
        }
        return result;
    }

    /// <summary>
    /// Rates a pitch class by its scale degree function:
    /// root and perfect 5th → STRONG; everything else in scale → VALID.
    /// </summary>
    public static SuggestionRating RateByFunction(int degree, bool isMinor)
        => degree is 1 or 5 ? SuggestionRating.Good : SuggestionRating.Neutral;
}
