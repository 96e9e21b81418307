using Tortarix.Generative.Arrangement;

namespace Tortarix.Generative.Groove;

/// <summary>
/// Samples one 16-step voice from its Euclidean seed and density: Euclidean hits carry high probability,
/// metric weighting favours strong beats, and the per-attempt density gates the rest. A foreground field
/// thins the voice where the lead is active, so groove and melody share space rather than masking.
/// </summary>
public static class GrooveGrid
{
    private const int Steps = 16;

    /// <summary>
    /// Anchor pull is added after the density and foreground scaling, so a strong kick can still
    /// force an onset into a step the foreground has thinned.
    /// </summary>
    public static bool[] Sample(RhythmSeed seed, float density, Random random, OnsetField? foreground = null, OnsetField? anchor = null, float anchorStrength = 0f)
    {
        bool[] euclid = EuclideanRhythm.Pattern(seed.EuclideanHits, Steps, seed.Rotation);
        bool[] steps = new bool[Steps];
        for (int step = 0; step < Steps; step++)
        {
            float weight = MetricWeights.At(step);
            // Euclidean structure dominates; probabilistic fill adds the rest, gated by metric weight and density.
            float probability = euclid[step] ? 0.9f * (0.6f + 0.4f * weight) : 0.25f * weight;
            probability *= density * seed.DensityBias;
            if (foreground is not null)
            {
                // A fully loaded foreground step keeps 40% of its probability, so the voice thins
                // but never vanishes under the lead.
                probability *= 1f - 0.6f * Math.Clamp(foreground.LoadAt(step), 0f, 1f);
            }

            if (anchor is not null && anchorStrength > 0f)
            {
                float kickLoad = Math.Clamp(anchor.LoadAt(step), 0f, 1f);
                // Moves the probability toward 1 by the anchor share: p = 0.3, strength 0.5, load
                // 1 gives 0.3 + 0.7 × 0.5 = 0.65.
                probability += (1f - probability) * (anchorStrength * kickLoad);
            }

            // The clamp matters because density may reach 1.2 and push the product past 1.
            steps[step] = random.NextDouble() < Math.Clamp(probability, 0f, 1f);
        }

        return steps;
    }
}
