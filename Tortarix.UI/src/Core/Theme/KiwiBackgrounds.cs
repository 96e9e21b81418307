/*
 * Builds shared background pieces: a tiled brush from a packaged image and an inset glow, each
 * created on first read and then reused. It also provides a dialog wrapper that frames content
 * inside that glow.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Tortarix.UI.Core.Theme;

public static class KiwiBackgrounds
{
    private static IBrush? _skinTileBrush;
    private static BoxShadows? _skinTileInsetGlow;

    private const string TileMaskUri = "avares://Tortarix.UI/Assets/window-tile.png";

    public const string SkinTileInsetGlowSpec = "inset 0 0 48 0 #4DEFD7B0";

    public static IBrush SkinTile => _skinTileBrush ??= CreateSkinTileBrush();

    public static BoxShadows SkinTileInsetGlow =>
        _skinTileInsetGlow ??= BoxShadows.Parse(SkinTileInsetGlowSpec);

    /// <summary>
    /// Wraps body in an inner Border filled with the palette's current Base colour, and the 12-unit
    /// Margin gap around it is where the inset glow shows. The colour is read once here, so a later
    /// theme switch does not recolour dialogs already built.
    /// </summary>
    public static Control StudioDialogChrome(Control body)
    {
        var parchment = new Border
        {
            Background = new SolidColorBrush(Color.Parse(KiwiPalette.Base)),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            Padding = new Thickness(12),
            Margin = new Thickness(12),
            Child = body
        };

        return new Border
        {
            BoxShadow = SkinTileInsetGlow,
            Background = Brushes.Transparent,
            Child = parchment
        };
    }

    private static IBrush CreateSkinTileBrush()
    {
        using var stream = AssetLoader.Open(new Uri(TileMaskUri));
        var bitmap = new Bitmap(stream);

        var brush = new ImageBrush(bitmap)
        {
            Stretch = Stretch.Fill,
            TileMode = TileMode.Tile,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            DestinationRect = new RelativeRect(0, 0, bitmap.Size.Width, bitmap.Size.Height, RelativeUnit.Absolute)
        };

        return brush;
    }
}
