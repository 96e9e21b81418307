namespace Tortarix.Generative.Groove;

/// <summary>
/// Hierarchical metric-accent weights for a 16th-note grid within a 4/4 bar.
/// Downbeats carry the highest weight, off-beat 8ths moderate weight, and weak
/// 16th syncopations the lowest. Values fall in [0, 1].
/// </summary>
public static class MetricWeights
{
    // 16 steps = 4 beats × 4 subdivisions.
    // Pattern: 1 e & a  /  2 e & a  /  3 e & a  /  4 e & a
    // Beat 1 (idx 0) = downbeat; beat 3 (idx 8 – mid-bar secondary) / strong;
    // beats 2 and 4 (idx 4, 12) / moderate; off-beat 8ths (idx 2, 6, 10, 14) / weak;
    // 16th syncopations (odd indices) / lowest.
    private static readonly float[] Bar16 =
    [
        1.0f,   // 0  – 1 (downbeat)
        0.25f,  // 1  – e (16th)
        0.50f,  // 2  – & (8th)
        0.25f,  // 3  – a (16th)
        0.80f,  // 4  – 2 (beat)
        0.25f,  // 5  – e
        0.50f,  // 6  – &
        0.25f,  // 7  – a
        0.90f,  // 8  – 3 (secondary downbeat)
        0.25f,  // 9  – e
        0.50f,  // 10 – &
        0.25f,  // 11 – a
        0.80f,  // 12 – 4 (beat)
        0.25f,  // 13 – e
        0.50f,  // 14 – &
        0.25f,  // 15 – a
    ];

    /// <summary>
    /// Returns the metric weight for a 16th-note <paramref name="step"/> index,
    /// or 0 when the index lies outside the bar.
    /// </summary>
    /// <param name="step">Zero-based 16th-note step (0–15).</param>
    public static float At(int step)
    {
        // Any index outside 0–15, including negatives, maps to weight 0 rather than throwing, so
        // callers can probe past the bar edge without a bounds check of their own.
        if (step < 0 || step >= Bar16.Length)
        {
            return 0f;
        }

        return Bar16[step];
    }

    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="step"/> falls on a quarter-note beat (steps 0, 4, 8, 12).
    /// </summary>
    public static bool IsBeat(int step)
    {
        // The negative check matters because C# keeps the sign of the dividend: -4 % 4 is 0, so
        // without it -4 would count as a beat. Steps past 15 are not rejected, so 16 and 20 still
        // return true.
        return step >= 0 && step % 4 == 0;
    }
}
