namespace Tortarix.Generative.Genres;

/// <summary>
/// Pre-dominant chord choice between the tonic and the cadence's penultimate.
///
/// <para>A common-practice cadence approaches the dominant through a pre-dominant
/// chord that supplies the subdominant colour — iii-IV-V-I, not iii-V-I.</para>
/// </summary>
public enum PreDominantApproach
{
    /// <summary>
    /// No pre-dominant is emitted at this boundary.
    /// </summary>
    None,

    /// <summary>Subdominant pre-dominant (IV).</summary>
    Subdominant,

    /// <summary>Supertonic pre-dominant (ii).</summary>
    IiChord,

    /// <summary>How much pre-dominant colour a genre uses, as MainGenreChordStyle grades it.</summary>
    Light,
    Moderate,
    Heavy,
}
