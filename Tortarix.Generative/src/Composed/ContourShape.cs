namespace Tortarix.Generative.Composed;

/// <summary>
/// High-level melodic shapes that can be arranged across a song's length.
/// </summary>
public enum ContourShape
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes stored integers.
    /// </summary>
    Arch,
    Rise,
    Fall,
    Wave,
    Plateau
}
