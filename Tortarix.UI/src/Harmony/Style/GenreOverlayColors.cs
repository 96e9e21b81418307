using Avalonia.Media;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Harmony.Style;

/// <summary>
/// Shared brushes of the genre-aware overlays (chord suggestions, flow pad cells, the piano roll's
/// comfort zone), derived from the palette's Good/Neutral/Poor colours and rebuilt after a theme
/// change. Call <see cref="EnsureBrushes"/> before reading them.
/// </summary>
internal static class GenreOverlayColors
{
    private static int _gen = -1;
    private static IBrush _good = null!;
    private static IBrush _neutral = null!;
    private static IBrush _poor = null!;

    public static IBrush SuggestionNeutralBg { get; private set; } = null!;
    public static IBrush SuggestionText { get; private set; } = null!;
    public static IBrush SuggestionSubText { get; private set; } = null!;
    public static IBrush ComfortZoneBrush { get; private set; } = null!;
    public static IPen ComfortZonePen { get; private set; } = null!;

    public static void EnsureBrushes()
    {
        if (_gen == ThemeBrushCache.Generation) return;
        _gen = ThemeBrushCache.Generation;
        _good = KiwiStyle.MakeBrush(KiwiPalette.Good, 90);
        _neutral = KiwiStyle.MakeBrush(KiwiPalette.Neutral, 70);
        _poor = KiwiStyle.MakeBrush(KiwiPalette.Poor, 60);
        SuggestionNeutralBg = KiwiStyle.MakeBrush(KiwiPalette.Surface);
        SuggestionText = KiwiStyle.MakeBrush(KiwiPalette.Text);
        SuggestionSubText = KiwiStyle.MakeBrush(KiwiPalette.SubText0);
        ComfortZoneBrush = KiwiStyle.MakeBrush(KiwiPalette.Good, 18);
        ComfortZonePen = KiwiStyle.MakePen(KiwiPalette.Good, 1, 90);
    }

    /// <summary>The tint of a rated suggestion; null for a rating without one.</summary>
    public static IBrush? RatingBackground(SuggestionRating rating) => rating switch
    {
        SuggestionRating.Good => _good,
        SuggestionRating.Neutral => _neutral,
        SuggestionRating.Poor => _poor,
        _ => null
    };
}
