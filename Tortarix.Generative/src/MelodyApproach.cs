namespace Tortarix.Generative;

/// <summary>
/// Provides creative generation options.
/// </summary>
public enum MelodyApproach
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes their integer values.
    /// </summary>
    ChordTone,
    Stepwise,
    Arpeggiated,
    Pentatonic,
    PhraseRest,
    Composed,
    MarkovChain
}
