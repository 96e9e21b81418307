namespace Tortarix.Generative.Selection;

/// <summary>
/// Score-based candidate selection.
/// </summary>
public static class SoftmaxSelection
{
    /// <summary>
    /// Picks an index into <paramref name="scores"/>, read as log-weights: a softmax over
    /// score / temperature, then a roulette draw. A low temperature approaches the greedy pick and
    /// a temperature of zero or less is the greedy pick. Requires at least one score.
    /// </summary>
    public static int Pick(ReadOnlySpan<float> scores, float temperature, Random random)
    {
        if (temperature <= 0f)
        {
            return Argmax(scores, random);
        }

        // Subtracting the maximum keeps every exponent at or below zero, so nothing overflows.
        float max = scores[0];
        for (int i = 1; i < scores.Length; i++)
        {
            max = Math.Max(max, scores[i]);
        }

        var weights = new double[scores.Length];
        double total = 0;
        for (int i = 0; i < scores.Length; i++)
        {
            weights[i] = Math.Exp((scores[i] - max) / temperature);
            total += weights[i];
        }

        double roll = random.NextDouble() * total;
        for (int i = 0; i < weights.Length; i++)
        {
            roll -= weights[i];
            if (roll < 0)
            {
                return i;
            }
        }

        // Rounding can leave a sliver of the roll after the last weight.
        return Argmax(scores, random);
    }

    /// <summary>
    /// Requires at least one score. Equal maxima are chosen uniformly at random; a unique maximum
    /// consumes no random draw.
    /// </summary>
    private static int Argmax(ReadOnlySpan<float> scores, Random random)
    {
        float best = scores[0];
        int ties = 1;
        int firstTie = 0;
        for (int i = 1; i < scores.Length; i++)
        {
            if (scores[i] > best)
            {
                best = scores[i];
                firstTie = i;
                ties = 1;
            }
            else if (scores[i] == best)
            {
                ties++;
            }
        }

        if (ties == 1)
        {
            return firstTie;
        }

        int pick = random.Next(ties);
        // Earlier entries cannot equal the final best, so the scan of the pick-th tie starts at
        // the first occurrence.
        for (int i = firstTie; i < scores.Length; i++)
        {
            if (scores[i] == best)
            {
                if (pick-- == 0)
                {
                    return i;
                }
            }
        }

        return firstTie;
    }
}
