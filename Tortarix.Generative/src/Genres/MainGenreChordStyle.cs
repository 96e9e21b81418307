namespace Tortarix.Generative.Genres;

using Tortarix.Genre.Model;
using Tortarix.Theory.Harmonies;
using System.Collections.Immutable;

/// <summary>
/// The style-specific half of a <see cref="MainGenre"/> harmony: where its
/// cadences want to resolve, how much pre-dominant color its idiom uses, and
/// which chord qualities it leans on by default.
///
/// That character is a property of the genre, not of the sequence being
/// generated, so it is held once per genre here and shared by every
/// generator that consults it.
/// </summary>
/// <param name="CadenceStyle">
/// Where the genre wants to resolve.
/// </param>
/// <param name="PreDominant">
/// How much pre-dominant (subdominant-flavored) color the genre's idiom uses.
/// </param>
/// <param name="DefaultQualities">
/// The chord qualities the genre reaches for out of the box, ordered most
/// characteristic first.
/// </param>
public sealed record MainGenreChordStyle(
    CadenceStyle CadenceStyle,
    PreDominantApproach PreDominant,
    ImmutableArray<ChordQuality> DefaultQualities)
{
    /// <summary>The harmonic defaults the composite dimension implies.</summary>
    private static readonly ImmutableArray<ChordQuality> Triads =
    [
        ChordQuality.Major,
        ChordQuality.Minor
    ];

    /// <summary>
    /// Each genre's quality list is ordered most characteristic first. LushTonics repeats these
    /// three sevenths after its ninths.
    /// </summary>
    private static readonly ImmutableArray<ChordQuality> JazzSevenths =
    [
        ChordQuality.Major7,
        ChordQuality.Minor7,
        ChordQuality.Dominant7
    ];

    /// <summary>
    /// Adds the major and minor ninths above the sevenths.
    /// </summary>
    private static readonly ImmutableArray<ChordQuality> LushTonics =
    [
        ChordQuality.Major9,
        ChordQuality.Minor9,
        ChordQuality.Major7,
        ChordQuality.Minor7,
        ChordQuality.Dominant7
    ];

    /// <summary>Where no genre is named, the composite dimension's defaults stand unchanged.</summary>
    private static readonly MainGenreChordStyle Neutral = new(
        CadenceStyle.Authentic,
        PreDominantApproach.Moderate,
        Triads);

    /// <summary>
    /// Genres missing here resolve to Neutral in For, and HasStyle reports false for them. Pop
    /// holds the same values as Neutral, and records compare by value, so For(Pop) equals Neutral
    /// while HasStyle(Pop) is true. Check for a designed style with HasStyle, not by comparing the
    /// result to Neutral. Entries share the same immutable quality arrays.
    /// </summary>
    private static readonly Dictionary<MainGenre, MainGenreChordStyle> Lookup = new()
    {
        [MainGenre.Pop] = new(CadenceStyle.Authentic, PreDominantApproach.Moderate, Triads),
        [MainGenre.Jazz] = new(CadenceStyle.Plagal, PreDominantApproach.Heavy, JazzSevenths),
        [MainGenre.Classical] = new(CadenceStyle.Authentic, PreDominantApproach.Heavy, Triads),
        [MainGenre.Metal] = new(CadenceStyle.Authentic, PreDominantApproach.Light, Triads),
        [MainGenre.HipHop] = new(CadenceStyle.Evaded, PreDominantApproach.Light, Triads),
        [MainGenre.RAndB] = new(CadenceStyle.Evaded, PreDominantApproach.Moderate, Triads),
        [MainGenre.Funk] = new(CadenceStyle.Evaded, PreDominantApproach.Light, Triads),
        [MainGenre.Reggae] = new(CadenceStyle.Evaded, PreDominantApproach.Moderate, Triads),
        [MainGenre.Ambient] = new(CadenceStyle.Ambient, PreDominantApproach.Moderate, LushTonics),
        [MainGenre.Trance] = new(CadenceStyle.Trance, PreDominantApproach.Moderate, LushTonics)
    };

    /// <summary>Gets the harmonic identity of <paramref name="mainGenre"/>.</summary>
    public static MainGenreChordStyle For(MainGenre mainGenre) =>
        Lookup.TryGetValue(mainGenre, out var style) ? style : Neutral;

    /// <summary>
    /// Gets a value indicating whether <paramref name="mainGenre"/> carries a
    /// designed harmonic identity rather than the composite dimension's defaults.
    /// </summary>
    public static bool HasStyle(MainGenre mainGenre) =>
        Lookup.ContainsKey(mainGenre);
}
