/*
 * Builds Euclidean rhythms: Pattern handles the edge cases directly, otherwise gets an evenly
 * spread bit sequence from Bjorklund, then rotates it into the result.
 */
namespace Tortarix.Generative.Groove;

/// <summary>
/// Bjorklund's algorithm: distribute <c>hits</c> pulses as evenly as possible
/// over <c>steps</c> cells. (3,8) is the Cuban tresillo, (5,8) the cinquillo.
/// </summary>
public static class EuclideanRhythm
{
    /// <param name="rotation">positive shifts the pattern later</param>
    public static bool[] Pattern(int hits, int steps, int rotation = 0)
    {
        if (steps <= 0)
        {
            return [];
        }

        var result = new bool[steps];
        // Hit counts outside 0..steps are clamped, so (10, 8) gives all eight cells set.
        hits = Math.Clamp(hits, 0, steps);
        if (hits == 0)
        {
            return result;
        }

        if (hits == steps)
        {
            Array.Fill(result, true);
            return result;
        }

        var bits = Bjorklund(hits, steps);
        for (var i = 0; i < steps; i++)
        {
            // The double modulo keeps negative rotations in range: with 8 steps and rotation -3,
            // bit 0 lands in cell 5.
            var shifted = ((i + rotation) % steps + steps) % steps;
            result[shifted] = bits[i];
        }

        return result;
    }

    /// <summary>
    /// Starts with one [true] group per pulse and one [false] group per rest, then repeatedly
    /// appends the i-th remainder group to the i-th front group.
    /// </summary>
    private static bool[] Bjorklund(int pulses, int steps)
    {
        var first = new List<List<bool>>(pulses);
        var second = new List<List<bool>>(steps - pulses);
        for (var i = 0; i < pulses; i++)
        {
            first.Add([true]);
        }

        for (var i = 0; i < steps - pulses; i++)
        {
            second.Add([false]);
        }

        // Trace for (3, 8): the groups become three 10 plus two 0, then two 100 plus one 10, which
        // concatenate to 10010010.
        while (second.Count > 1)
        {
            var count = Math.Min(first.Count, second.Count);
            var merged = new List<List<bool>>(count);
            var leftover = new List<List<bool>>();
            for (var i = 0; i < count; i++)
            {
                var pair = new List<bool>(first[i]);
                pair.AddRange(second[i]);
                merged.Add(pair);
            }

            // The unpaired groups from whichever list was longer become the new remainder.
            if (first.Count > count)
            {
                for (var i = count; i < first.Count; i++)
                {
                    leftover.Add(first[i]);
                }
            }
            else
            {
                for (var i = count; i < second.Count; i++)
                {
                    leftover.Add(second[i]);
                }
            }

            first = merged;
            second = leftover;
        }

        var result = new List<bool>(steps);
        foreach (var group in first)
        {
            result.AddRange(group);
        }

        foreach (var group in second)
        {
            result.AddRange(group);
        }

        return result.ToArray();
    }
}
