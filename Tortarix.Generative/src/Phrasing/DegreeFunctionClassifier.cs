/*
 * Maps a scale degree to a function: 1 tonic, 5 dominant, 7 leading tone, 4 subdominant in minor
 * and predominant otherwise, zero or below chromatic, any other degree passing tone.
 */
namespace Tortarix.Generative.Phrasing;

public static class DegreeFunctionClassifier
{
    public static DegreeFunction FunctionOf(int degree, bool isMinor)
    {
        if (degree <= 0)
        {
            return DegreeFunction.Chromatic;
        }

        return degree switch
        {
            1 => DegreeFunction.Tonic,
            5 => DegreeFunction.Dominant,
            4 => isMinor ? DegreeFunction.Subdominant : DegreeFunction.Predominant,
            7 => DegreeFunction.LeadingTone,
            _ => DegreeFunction.PassingTone
        };
    }
}
