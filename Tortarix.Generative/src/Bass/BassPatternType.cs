namespace Tortarix.Generative.Bass;

/// <summary>
/// Identifies a bass line shape.
/// </summary>
public enum BassPatternType
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes stored integers.
    /// </summary>
    RootNotes,
    RootFifth,
    Octave,
    Walking,
    Arpeggio
}
