namespace Tortarix.Generative.Phrasing;

/// <summary>
/// Where a note sits within a phrase.
/// </summary>
public enum PhrasePosition
{
    /// <summary>Opening of the phrase.</summary>
    Start,

    /// <summary>Middle of the phrase.</summary>
    Middle,

    /// <summary>Close of the phrase.</summary>
    Closure
}
