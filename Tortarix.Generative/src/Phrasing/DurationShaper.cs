/*
 * Adjusts a base note length from its degree function and melodic movement by halving or doubling
 * it along a fixed ladder of tick values.
 */
namespace Tortarix.Generative.Phrasing;

public static class DurationShaper
{
    /// <summary>
    /// Checks run in order, so a tonic lengthens only when resolving; leading tones, chromatic
    /// notes and stepwise passing tones are shortened, and everything else keeps the base.
    /// </summary>
    public static long DurationFor(DegreeFunction function, MelodyMovement movement, long baseDuration)
    {
        if (function == DegreeFunction.Tonic && movement == MelodyMovement.Resolve)
        {
            return Longer(baseDuration);
        }

        if (function == DegreeFunction.LeadingTone)
        {
            return Shorter(baseDuration);
        }

        if (function == DegreeFunction.PassingTone && movement == MelodyMovement.Stepwise)
        {
            return Shorter(baseDuration);
        }

        if (function == DegreeFunction.Chromatic)
        {
            return Shorter(baseDuration);
        }

        return baseDuration;
    }

    /// <summary>
    /// Halves only the listed values, e.g. 960 becomes 480; 120 and any unlisted length come back
    /// unchanged, so repeated calls stop at 120.
    /// </summary>
    public static long Shorter(long ticks)
    {
        return ticks switch
        {
            960 => 480L,
            480 => 240L,
            240 => 120L,
            1920 => 960L,
            _ => ticks
        };
    }

    /// <summary>
    /// Doubles 120 through 960; 1920 and unlisted lengths come back unchanged.
    /// </summary>
    public static long Longer(long ticks)
    {
        return ticks switch
        {
            120 => 240L,
            240 => 480L,
            480 => 960L,
            960 => 1920L,
            _ => ticks
        };
    }
}
