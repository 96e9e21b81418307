/*
 * Draws a vertical list of chord suggestions for the current key and the active genre, using the
 * editor services. Render rebuilds the list on every paint. When the recommendation service has
 * chord ratings, it keeps the diatonic chords whose root is rated and sorts them by rating.
 * Otherwise it shows every diatonic chord as Good. In both cases it keeps only the preferred
 * qualities when the genre lists any. Each row is a rounded pill with the chord name on the left
 * and its Roman numeral on the right, and rows stop once the next one would overflow the panel.
 * The brushes are static, so every instance shares them, and they are rebuilt when the theme cache
 * generation changes.
 */
using Avalonia;
using Avalonia.Media;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Shared;
using System.Globalization;
using System.Collections.Immutable;

namespace Tortarix.UI.Harmony.Chords;

internal sealed class ChordSuggestionPanel : Avalonia.Controls.Control
{
    private const double ItemHeight = 26;
    private const double ItemPadding = 6;
    private const double PillRadius = 6;

    /// <summary>
    /// Theme cache generation the static brushes were last built for; EnsureBrushes compares
    /// against it to decide whether to rebuild.
    /// </summary>
    private static int _gen = -1;
    /// <summary>
    /// Assigned only in EnsureBrushes, so Render must call that before it fills the background or
    /// DrawEmpty reads EmptyText.
    /// </summary>
    private static IBrush PanelBg    = null!;
    private static IBrush EmptyText  = null!;

    private readonly EditorServices _editorServices;

    /// <summary>
    /// Read only by UpdateVisibility; changing it leaves IsVisible as it is until that method runs.
    /// </summary>
    public bool ShowOverlay { get; set; } = true;

    public ChordSuggestionPanel(EditorServices editorServices)
    {
        _editorServices = editorServices;
        // Repaints on a theme change so the next Render checks the brush cache again.
        KiwiPalette.ThemeChanged += () => { InvalidateVisual(); };
    }

    /// <summary>Chord complexity used to pick which diatonic chords are suggested.</summary>
    public ChordComplexity ChordComplexity { get; set; }

    public MusicalKey? CurrentKey { get; set; }

    public override void Render(DrawingContext ctx)
    {
        // Has to come before any drawing, since PanelBg and EmptyText stay null until they are
        // first built.
        EnsureBrushes();
        GenreOverlayColors.EnsureBrushes();

        ctx.FillRectangle(PanelBg, new Rect(0, 0, Bounds.Width, Bounds.Height));

        var genre = _editorServices.Genre.ActiveGenre;
        if (genre is null || CurrentKey is null)
        {
            DrawEmpty(ctx, "Select a genre to see suggestions");
            return;
        }

        RecommendationService rec = _editorServices.Recommendations;
        ImmutableArray<ChordQuality> preferred = genre.PreferredChordQualities;

        List<(Chord Chord, SuggestionRating Rating)> suggestions;
        // Ratings, once present, filter out chords whose root has no rating; otherwise every
        // diatonic chord is shown as Good.
        if (rec.ChordRatings is { } raw)
            suggestions = BuildSuggestions(raw, CurrentKey, preferred, ChordComplexity);
        else
            suggestions = BuildUnratedSuggestions(CurrentKey, preferred, ChordComplexity);

        if (suggestions.Count == 0)
        {
            DrawEmpty(ctx, "No suggestions");
            return;
        }

        double y = 4;
        foreach (var (chord, rating) in suggestions)
        {
            // Rows start at y=4 and step by 28 (a 26-high row plus a 2 gap). In a 100-high panel,
            // rows land at 4, 32 and 60; a fourth at 88 would end at 114, so three rows are drawn.
            if (y + ItemHeight > Bounds.Height) break;
            DrawSuggestionRow(ctx, chord, rating, y);
            y += ItemHeight + 2;
        }
    }

    internal void UpdateVisibility()
    {
        var genre = _editorServices.Genre.ActiveGenre;
        // Hidden when the overlay is off or no genre is active; a missing key does not hide it,
        // and Render then shows the empty message.
        IsVisible = ShowOverlay && genre is not null;
    }

    private static List<(Chord Chord, SuggestionRating Rating)> BuildSuggestions(
        Dictionary<PitchClass, SuggestionRating> ratings, MusicalKey key,
        ImmutableArray<ChordQuality> preferred, ChordComplexity complexity)
    {
        var list = new List<(Chord, SuggestionRating)>();
        foreach (Chord chord in key.DiatonicChords(complexity))
        {
            // Ratings are keyed by root pitch class, so a chord whose root has no entry is
            // dropped, and chords that share a root share its rating.
            if (ratings.TryGetValue(chord.Root, out SuggestionRating rating))
            {
                // An empty preferred list means the genre places no limit on chord quality.
                if (preferred.Length == 0 || preferred.Contains(chord.Quality))
                    list.Add((chord, rating));
            }
        }
        // Sorts ascending by the rating's own ordering; List.Sort is not stable, so equally rated
        // chords may not keep scale order.
        list.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        return list;
    }

    /// <summary>
    /// Fallback for when there are no chord ratings yet:
    /// every diatonic chord, in scale order rather than sorted by suggestion strength.
    /// </summary>
    private static List<(Chord Chord, SuggestionRating Rating)> BuildUnratedSuggestions(
        MusicalKey key, ImmutableArray<ChordQuality> preferred, ChordComplexity complexity)
    {
        var list = new List<(Chord, SuggestionRating)>();
        foreach (Chord chord in key.DiatonicChords(complexity))
        {
            if (preferred.Length == 0 || preferred.Contains(chord.Quality))
                list.Add((chord, SuggestionRating.Good));
        }
        return list;
    }

    private void DrawEmpty(DrawingContext ctx, string message)
    {
        FormattedText formattedText = new(message, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            KiwiStyle.MonoNormal, 12, EmptyText);
        ctx.DrawText(formattedText, new Point((Bounds.Width - formattedText.Width) / 2,
            (Bounds.Height - formattedText.Height) / 2));
    }

    private void DrawSuggestionRow(DrawingContext ctx, Chord chord, SuggestionRating rating, double y)
    {
        // Falls back to the neutral background when no colour is defined for this rating.
        IBrush bg = GenreOverlayColors.RatingBackground(rating) ?? GenreOverlayColors.SuggestionNeutralBg;
        Rect rect = new(ItemPadding, y, Bounds.Width - ItemPadding * 2, ItemHeight);
        ctx.FillRectangle(bg, rect, (float)PillRadius);

        FormattedText nameText = new(FormatChordName(chord), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            KiwiStyle.MonoTypeface, 14, GenreOverlayColors.SuggestionText);
        // The name sits 14 in from the left and is centred vertically in the 26-high row.
        ctx.DrawText(nameText, new Point(14, y + (ItemHeight - nameText.Height) / 2));

        if (CurrentKey is not null)
        {
            string? roman = GetRomanNumeral(chord, CurrentKey);
            if (roman is not null)
            {
                FormattedText romanText = new(roman, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    KiwiStyle.MonoNormal, 12, GenreOverlayColors.SuggestionSubText);
                // Right-aligned, so the text ends 8 inside the pill's right padding of 6.
                ctx.DrawText(romanText, new Point(Bounds.Width - ItemPadding - romanText.Width - 8,
                    y + (ItemHeight - romanText.Height) / 2));
            }
        }
    }

    private static void EnsureBrushes()
    {
        if (_gen == ThemeBrushCache.Generation) return;
        _gen          = ThemeBrushCache.Generation;
        PanelBg       = KiwiStyle.MakeBrush(KiwiPalette.Base);
        EmptyText     = KiwiStyle.MakeBrush(KiwiPalette.Overlay1);
    }

    private static string FormatChordName(Chord chord) =>
        ChordFormatting.FormatChordName(chord, null);

    private static string? GetRomanNumeral(Chord chord, MusicalKey key) =>
        ChordFormatting.GetRomanNumeral(chord, key);
}
