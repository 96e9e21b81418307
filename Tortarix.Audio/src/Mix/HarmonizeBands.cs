namespace Tortarix.Audio.Mix;

/// <summary>
/// The band layout used by <see cref="MaskingAnalyzer"/> for ownership and masking
/// decisions: eight contiguous, logarithmically spaced bands covering 20 Hz - 20 kHz in
/// ascending order.
/// </summary>
public static class HarmonizeBands
{
    public const int Count = 8;
    public const float MinHz = 20f;
    public const float MaxHz = 20_000f;

    private static float[] ComputeCenters()
    {
        var centers = new float[Count];
        for (var band = 0; band < Count; band++)
            centers[band] = MinHz * MathF.Pow(MaxHz / MinHz, (band + 0.5f) / Count);
        return centers;
    }

    // Geometric centre of each band (ascending).
    public static readonly IReadOnlyList<float> CenterHz = ComputeCenters();
}
