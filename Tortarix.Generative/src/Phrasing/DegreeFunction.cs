namespace Tortarix.Generative.Phrasing;

/// <summary>
/// High-level scale-degree role.
/// </summary>
public enum DegreeFunction
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes stored integers.
    /// </summary>
    Tonic,
    Dominant,
    Subdominant,
    LeadingTone,
    PassingTone,
    Chromatic,
    Predominant,
}
