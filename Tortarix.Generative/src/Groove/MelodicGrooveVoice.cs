namespace Tortarix.Generative.Groove;

/// <summary>
/// Specifies which melodic voice generated drum elements should follow.
/// </summary>
public enum MelodicGrooveVoice
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes stored integers.
    /// </summary>
    Bass,
    Arpeggio,
    ChordStab
}
