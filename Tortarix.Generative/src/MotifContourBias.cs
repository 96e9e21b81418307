namespace Tortarix.Generative;

/// <summary>
/// The overall shape a generated motif tends towards.
/// </summary>
public enum MotifContourBias
{
    /// <summary>
    /// Members have no explicit values, so inserting one shifts later values.
    /// </summary>
    Symmetric,
    Ascending,
    Descending,
    Arch,
    Wave,
    Flat
}
