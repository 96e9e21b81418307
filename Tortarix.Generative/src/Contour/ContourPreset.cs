namespace Tortarix.Generative.Contour;

/// <summary>
/// Convenience contour preset identifiers.
/// </summary>
public enum ContourPreset
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes stored integers.
    /// </summary>
    Arch,
    Rising,
    Falling,
    Wave,
    LatePeak,
    Plateau
}
