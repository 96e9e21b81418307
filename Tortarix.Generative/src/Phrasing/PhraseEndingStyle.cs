namespace Tortarix.Generative.Phrasing;

/// <summary>
/// How the phrase ends.
/// </summary>
public enum PhraseEndingStyle
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes stored integers.
    /// </summary>
    Sustain,
    Rest,
    Mixed
}
