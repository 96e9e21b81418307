namespace Tortarix.Sequencer.Piano;

/// <summary>
/// Multiplies velocity by 1.3, 1.6 or 2.0 for Sf, Sfz and Sffz, clamped to 1.
/// </summary>
public enum SforzandoAccent
{
    Sf,
    Sfz,
    Sffz,
    /// <summary>Sforzando-piano: the fallback accent of the piano preset mapper; no boost.</summary>
    Sfp
}
