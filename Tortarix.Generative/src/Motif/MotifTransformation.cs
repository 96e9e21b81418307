namespace Tortarix.Generative.Motif;

/// <summary>
/// Transformation types used by the generated motif plan.
/// </summary>
public enum MotifTransformation
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes stored integers.
    /// </summary>
    Repeat,
    Sequence,
    Fresh
}
