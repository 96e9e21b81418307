using System.Collections.Immutable;

namespace Tortarix.Genre;

/// <summary>Built-in phrase tension curve templates.</summary>
public static class TensionCurves
{
    /// <summary>Rise to peak then fall.</summary>
    public static readonly ImmutableArray<float> Arch = [0.3f, 0.8f, 0.6f, 0.2f];

    /// <summary>Rise to final peak.</summary>
    public static readonly ImmutableArray<float> RisingLine = [0.2f, 0.4f, 0.7f, 0.9f];

    /// <summary>Falling from initial peak.</summary>
    public static readonly ImmutableArray<float> FallingLine = [0.9f, 0.7f, 0.5f, 0.2f];

    /// <summary>Stable high tension.</summary>
    public static readonly ImmutableArray<float> Plateau = [0.7f, 0.8f, 0.8f, 0.7f];

    /// <summary>Alternating highs and lows.</summary>
    public static readonly ImmutableArray<float> Wave = [0.6f, 0.9f, 0.5f, 0.8f];

    /// <summary>Low start, late peak.</summary>
    public static readonly ImmutableArray<float> LatePeak = [0.2f, 0.5f, 0.9f, 0.4f];
}
