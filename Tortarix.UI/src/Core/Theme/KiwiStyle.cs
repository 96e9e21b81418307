/*
 * Collects the app's shared look: layout sizes, font sizes, track colours and typefaces, plus
 * helpers that paint onto an Avalonia DrawingContext. Track icons are drawn on a 0-100 grid under
 * a scale-and-centre transform. Hex strings become immutable brushes and pens. ThemeBrushCache
 * counts KiwiPalette.ThemeChanged events, and DrawSelectionBar compares that count with its stored
 * one to rebuild its brush lazily after a theme switch. Other palette-derived brushes, such as the
 * section header foreground, are resolved once when created.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Tortarix.Sequencer.Model;
using System;
using System.Globalization;
using System.Threading;

namespace Tortarix.UI.Core.Theme;

public static class KiwiStyle
{
    public const double PanelRadius = 12;
    public const double ButtonRadius = 8;
    public const double NoteRadius = 6;
    public const double SelectionBarWidth = 3;

    public const double PanelPadding = 12;
    public const double SectionSpacing = 16;
    public const double SectionHeaderGap = 4;
    public const double ControlSpacing = 8;

    public const double FontTiny = 11;
    public const double FontSmall = 13;
    public const double FontMedium = 15;
    public const double FontLarge = 18;

    /// <summary>
    /// Eight hex strings in the format MakeBrush and MakePen parse.
    /// </summary>
    public static readonly string[] TrackColors =
    [
        "#8dc63f", // green
        "#3fbfc6", // teal
        "#c6a03f", // amber
        "#c63f8d", // pink
        "#3f8dc6", // blue
        "#c6633f", // orange
        "#7a3fc6", // violet
        "#3fc66a", // spring
    ];

    /// <summary>
    /// Created on the first DrawPlaybackCursor call and not tied to ThemeBrushCache, so they keep
    /// the fixed orange across theme changes.
    /// </summary>
    static IPen? _cursorPen;
    static IBrush? _cursorBrush;

    public static readonly Typeface UITypeface = new(FontFamily.Default, weight: FontWeight.Bold, stretch: FontStretch.Normal);
    public static readonly Typeface MonoTypeface = new("Consolas", weight: FontWeight.Bold, stretch: FontStretch.Normal);
    public static readonly Typeface MonoNormal = new("Consolas", weight: FontWeight.Normal, stretch: FontStretch.Normal);
    public static readonly Typeface NormalTypeface = new(FontFamily.Default, weight: FontWeight.Normal, stretch: FontStretch.Normal);

    public static void DrawPlaybackCursor(
    DrawingContext ctx,
    double x,
    double height,
    bool triangleAtTop = true,
    IPen? pen = null,
    IBrush? brush = null)
    {
        // A pen or brush passed by the caller overrides the cached default for this call only.
        _cursorPen ??= MakePen("#f5a623", 2);
        _cursorBrush ??= MakeBrush("#f5a623");
        pen ??= _cursorPen;
        brush ??= _cursorBrush;

        ctx.DrawLine(pen, new Point(x, 0), new Point(x, height));

        var tri = new StreamGeometry();
        using (var g = tri.Open())
        {
            // With x = 100 and the triangle at the top, the vertices are (95,0), (105,0) and
            // (100,7.5), pointing down. At the bottom, the base sits on height and the apex is 9
            // units above it, pointing up.
            if (triangleAtTop)
            {
                g.BeginFigure(new Point(x - 5, 0), true);
                g.LineTo(new Point(x + 5, 0), true);
                g.LineTo(new Point(x, 7.5), true);
            }
            else
            {
                g.BeginFigure(new Point(x - 5, height), true);
                g.LineTo(new Point(x + 5, height), true);
                g.LineTo(new Point(x, height - 9), true);
            }
            g.EndFigure(true);
        }
        // Null pen: the triangle is filled only, with no outline.
        ctx.DrawGeometry(brush, null, tri);
    }

    // Glyphs are designed on a 0-100 grid and scaled to the bounds' short side.
    public static void DrawTrackIcon(DrawingContext dc, TrackType type, Rect bounds, IBrush brush)
    {
        // For bounds (10,20,200,100), size is 100 and scale is 1. The translation is (60,20), so
        // the square glyph is centred horizontally in the wider box.
        double size = Math.Min(bounds.Width, bounds.Height);
        // Zero or negative width or height draws nothing.
        if (size <= 0) return;

        double scale = size / 100;
        var transform =
            Matrix.CreateScale(scale, scale) *
            Matrix.CreateTranslation(
                bounds.X + (bounds.Width - size) / 2,
                bounds.Y + (bounds.Height - size) / 2);

        // Disposing the pushed transform at the end of the block keeps later drawing on the
        // caller's coordinates.
        using (dc.PushTransform(transform))
        {
            switch (type)
            {
                case TrackType.Melodic:
                    DrawPianoIcon(dc, brush);
                    break;
                case TrackType.Guitar:
                    DrawGuitarIcon(dc, brush, false);
                    break;
                case TrackType.Drums:
                    DrawDrumsIcon(dc, brush);
                    break;
                case TrackType.Wind:
                    DrawWindIcon(dc, brush);
                    break;
                case TrackType.BowedStrings:
                    DrawStringsIcon(dc, brush);
                    break;
                default:
                    DrawNoteIcon(dc, brush);
                    break;
            }
        }
    }

    static void DrawPianoIcon(DrawingContext dc, IBrush brush)
    {
        // Outline at (8,22) is 84 by 56. Dividers fall at 24.8, 41.6, 58.4 and 75.2. The three
        // filled rectangles hang from the top edge.
        var pen = new Pen(brush, 6, null, PenLineCap.Flat, PenLineJoin.Miter);
        dc.DrawRectangle(null, pen, new Rect(8, 22, 84, 56), 2, 2);
        for (int i = 1; i < 5; i++)
        {
            double x = 8 + 84 * i / 5.0;
            dc.DrawLine(pen, new Point(x, 22), new Point(x, 78));
        }
        foreach (double x in new[] { 18.0, 35.0, 71.0 })
            dc.DrawRectangle(brush, null, new Rect(x, 22, 11, 32));
    }

    static void DrawGuitarIcon(DrawingContext dc, IBrush brush, bool slim)
    {
        var pen = new Pen(brush, 6, null, PenLineCap.Flat, PenLineJoin.Miter);
        // The non-slim body has radii 28 by 26 around (50,70). The neck then runs from y 12 to 58,
        // and the head is 1.8 times the neck width (19.8) at y 6 to 14.
        double rx = slim ? 22 : 28;
        double ry = slim ? 22 : 26;
        dc.DrawEllipse(null, pen, new Point(50, 70), rx, ry);
        dc.DrawEllipse(brush, null, new Point(50, 70), 5.5, 5.5); // sound hole
        double neckW = slim ? 9.0 : 11;
        dc.DrawRectangle(brush, null, new Rect(50 - neckW / 2, 12, neckW, 70 - ry + 2));
        double headW = neckW * 1.8;
        dc.DrawRectangle(brush, null, new Rect(50 - headW / 2, 6, headW, 8));
    }

    static void DrawDrumsIcon(DrawingContext dc, IBrush brush)
    {
        var stroke = new Pen(brush, 6, null, PenLineCap.Flat, PenLineJoin.Miter);

        // floor tom
        dc.DrawEllipse(null, stroke, new Point(50, 50), 38, 10);
        // Side strokes run from the rim ends at x 12 and 88 inward to the base points. The arc's
        // 32.3 x-radius is half their 64.6 span, so it joins them as a half ellipse.
        dc.DrawLine(stroke, new Point(12, 50), new Point(17.7, 84));
        dc.DrawLine(stroke, new Point(88, 50), new Point(82.3, 84));
        var body = new StreamGeometry();
        using (var g = body.Open())
        {
            // The figure is not filled and is never closed, so only the open arc is stroked.
            g.BeginFigure(new Point(17.7, 84), false);
            g.ArcTo(new Point(82.3, 84), new Size(32.3, 8.5), 0, false, SweepDirection.Clockwise);
        }
        dc.DrawGeometry(null, stroke, body);

        // sticks resting on the head
        var capped = new Pen(brush, 7, null, PenLineCap.Round, PenLineJoin.Miter);
        // Both sticks end at (50,38) and meet there. Their round caps soften the crossing point.
        dc.DrawLine(capped, new Point(14, 6), new Point(50, 38));
        dc.DrawLine(capped, new Point(86, 6), new Point(50, 38));
    }

    static void DrawWindIcon(DrawingContext dc, IBrush brush)
    {
        var pen = new Pen(brush, 6, null, PenLineCap.Flat, PenLineJoin.Round);

        var teardrop = new StreamGeometry();
        using (var g = teardrop.Open())
        {
            // The outline goes down the narrow top, curves out through the two arcs, and is closed
            // by EndFigure(true).
            g.BeginFigure(new Point(40, 8), true);
            g.LineTo(new Point(56, 8), true);
            g.LineTo(new Point(56, 60), true);
            g.ArcTo(new Point(72, 76), new Size(16, 16), 0, false, SweepDirection.CounterClockwise);
            g.LineTo(new Point(86, 92), true);
            g.LineTo(new Point(50, 92), true);
            g.ArcTo(new Point(40, 60), new Size(16, 16), 0, false, SweepDirection.Clockwise);
            g.EndFigure(true);
        }
        dc.DrawGeometry(null, pen, teardrop);

        // Three dots at y 22, 34 and 46 along x = 48.
        for (int i = 0; i < 3; i++)
            dc.DrawEllipse(brush, null, new Point(48, 22 + i * 12), 2.5, 2.5);
    }

    static void DrawStringsIcon(DrawingContext dc, IBrush brush)
    {
        var pen = new Pen(brush, 6, null, PenLineCap.Flat, PenLineJoin.Miter);

        var drop = new StreamGeometry();
        using (var g = drop.Open())
        {
            // Two cubic curves mirrored about x = 50 run from (50,36) down to (50,90) and back,
            // giving a symmetric outline.
            g.BeginFigure(new Point(50, 36), true);
            g.CubicBezierTo(
                new Point(82, 36),
                new Point(86, 70),
                new Point(50, 90), true);
            g.CubicBezierTo(
                new Point(14, 70),
                new Point(18, 36),
                new Point(50, 36), true);
            g.EndFigure(true);
        }
        dc.DrawGeometry(null, pen, drop);

        dc.DrawLine(pen, new Point(28, 58), new Point(34, 60));
        dc.DrawLine(pen, new Point(72, 58), new Point(66, 60));

        // The filled rectangle spans y 14 to 40, overlapping the outline's top point at 36. The
        // circle is centred at (50,12) with radius 6.
        dc.DrawRectangle(brush, null, new Rect(46, 14, 8, 26));
        dc.DrawEllipse(brush, null, new Point(50, 12), 6, 6);
    }

    // A lone note, used for any other track type
    static void DrawNoteIcon(DrawingContext dc, IBrush brush)
    {
        var stem = new Pen(brush, 8, null, PenLineCap.Round, PenLineJoin.Miter);
        // The head's right edge is at x = 54, exactly where the stem starts, so the stem meets the
        // head's side.
        dc.DrawEllipse(brush, null, new Point(38, 76), 16, 12); // head
        dc.DrawLine(stem, new Point(54, 76), new Point(54, 14));
        dc.DrawLine(stem, new Point(54, 14), new Point(78, 22)); // flag
    }

    // Strip on a panel's left edge marking the selected track
    static IBrush? _selectionBarBrush;
    /// <summary>
    /// Starts at -1 so the first call builds the brush even before any theme change.
    /// </summary>
    static int _selectionBarGen = -1;

    public static void DrawSelectionBar(DrawingContext dc, double height)
    {
        // When a theme change has bumped Generation, the brush is rebuilt from the active
        // palette's Accent on the next draw.
        if (_selectionBarGen != ThemeBrushCache.Generation)
        {
            _selectionBarGen = ThemeBrushCache.Generation;
            _selectionBarBrush = MakeBrush(KiwiPalette.Active.Accent);
        }
        dc.DrawRectangle(_selectionBarBrush, null,
            new Rect(0, 0, SelectionBarWidth, height));
    }

    public static ISolidColorBrush MakeBrush(string hex)
    {
        // Color.Parse throws on a string it cannot read. The immutable copy is what gets cast and
        // returned.
        return (ISolidColorBrush)new SolidColorBrush(Color.Parse(hex)).ToImmutable();
    }

    public static ISolidColorBrush MakeBrush(string hex, byte alpha)
    {
        var c = Color.Parse(hex);
        // The given alpha replaces any alpha in the hex string. For example, "#8dc63f" with 128
        // gives a roughly half-transparent green.
        return (ISolidColorBrush)new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B)).ToImmutable();
    }

    public static IPen MakePen(string hex, double thickness = 1)
    {
        return new Pen(MakeBrush(hex), thickness);
    }

    public static IPen MakePen(string hex, double thickness, byte alpha)
    {
        return new Pen(MakeBrush(hex, alpha), thickness);
    }

    public static TextBlock SectionHeader(string text)
    {
        // The foreground colour is read once here, so an existing header keeps its colour after a
        // theme change.
        return new TextBlock
        {
            Text = text.ToUpperInvariant(),
            FontSize = FontTiny,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 2,
            Foreground = MakeBrush(KiwiPalette.Active.TextSecondary),
            Margin = new Thickness(0, 0, 0, SectionHeaderGap),
        };
    }

    public static FormattedText SectionHeaderText(string text, IBrush brush)
    {
        // Gives custom-drawn headers the same uppercase, tiny, bold look as SectionHeader, but the
        // caller supplies the brush.
        return new FormattedText(text.ToUpperInvariant(), CultureInfo.InvariantCulture,
                                 FlowDirection.LeftToRight, UITypeface, FontTiny, brush);
    }

    /// <summary>
    /// Invariant culture and left-to-right flow are fixed. Size and typeface come from the caller.
    /// </summary>
    public static FormattedText FormatText(string text, double size, IBrush brush, Typeface typeface)
    {
        return new FormattedText(text, CultureInfo.InvariantCulture,
                                 FlowDirection.LeftToRight, typeface, size, brush);
    }

    public static void ApplyListItemSelectionStyles(ListBox list)
    {
        // The styles go into this list's own Styles collection, so other lists are unaffected.
        list.Styles.Add(ListItemBackgroundStyle(":selected", KiwiPalette.Hover));
        list.Styles.Add(ListItemBackgroundStyle(":pointerover", KiwiPalette.SurfaceRaised));
    }

    static Style ListItemBackgroundStyle(string pseudoClass, string hex)
    {
        // The selector targets the ContentPresenter inside the item's template, so the setter
        // replaces the background the presenter paints.
        var style = new Style(s => s.OfType<ListBoxItem>().Class(pseudoClass)
                                    .Template().OfType<ContentPresenter>());
        style.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, MakeBrush(hex)));
        return style;
    }
}

public static class ThemeBrushCache
{
    /// <summary>
    /// Bumped atomically on each ThemeChanged event. Readers compare values and never reset it.
    /// </summary>
    static int _generation;

    static ThemeBrushCache()
    {
        // The subscription is made when the type is first used. DrawSelectionBar's -1 start still
        // forces the initial brush build.
        KiwiPalette.ThemeChanged += () => Interlocked.Increment(ref _generation);
    }

    public static int Generation => _generation;
}
