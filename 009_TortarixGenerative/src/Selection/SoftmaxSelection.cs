namespace Tortarix.Generative.Selection;

/// <summary>
/// Score-based candidate selection.
/// </summary>
public static class SoftmaxSelection
{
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
