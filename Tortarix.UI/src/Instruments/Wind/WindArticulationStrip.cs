/*
 * Draws a strip over a wind pattern showing each phrase's extent, a bar for the selected phrase,
 * and a symbol for the articulation between each pair of consecutive notes. Render walks
 * Pattern.Phrases and DrawPhrase draws each one: a baseline from phrase start to end, transition
 * marks at the midpoint between one note's end and the next note's start, and a ▽ after each
 * phrase except the last. A press is hit-tested against those same midpoints and raises
 * TransitionCycleRequested with the phrase and transition indices. The strip itself never changes
 * the pattern. Brushes are static and rebuilt when the theme cache generation changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Instruments.Shared;
using Brushes = Avalonia.Media.Brushes;

namespace Tortarix.UI.Instruments.Wind;

internal sealed class WindArticulationStrip : Control
{
    private const double StripHeight = 30;
    /// <summary>
    /// Used both as the drawing height of transition marks and as the center of their hit area,
    /// which keeps the two aligned.
    /// </summary>
    private const double MarkY = 15;

    public WindPattern? Pattern { get; set; }
    public TickScale? Scale { get; set; }
    /// <summary>
    /// −1 means no phrase is selected, because no phrase index equals it.
    /// </summary>
    public int SelectedPhraseIndex { get; set; } = -1;

    // Brushes derived via ThemeBrushCache. To add a new color, must add it to EnsureBrushes.
    private static ISolidColorBrush? _bgBrush;
    private static ISolidColorBrush? _selectionBarBrush;
    private static ISolidColorBrush? _subTextBrush;
    private static ISolidColorBrush? _breathBrush;
    private static ISolidColorBrush? _phraseBrush;
    private static IPen? _arcPen;
    private static IPen? _phrasePen;
    private static int _gen = -1;

    public WindArticulationStrip()
    {
        Height = StripHeight;
        ClipToBounds = true;
        KiwiPalette.ThemeChanged += () => InvalidateVisual();
    }

    public override void Render(DrawingContext dc)
    {
        EnsureBrushes();
        var bounds = Bounds;
        dc.DrawRectangle(_bgBrush!, null, new Rect(bounds.Size));

        if (Pattern == null || Scale == null) return;

        for (var i = 0; i < Pattern.Phrases.Count; i++)
        {
            var phrase = Pattern.Phrases[i];
            DrawPhrase(dc, phrase, i, Scale, bounds);
        }
    }

    /// <summary>
    /// Arguments are the phrase index, then the transition index within that phrase.
    /// </summary>
    public event Action<int, int>? TransitionCycleRequested;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Pattern == null || Scale == null) return;

        var pos = e.GetPosition(this);
        // Each hit area is 20 pixels wide and 24 high around its mark, and the first match in
        // phrase order wins. For example, a mark at x=100 accepts presses with 90 < x < 110 and 3
        // < y < 27.
        for (var ph = 0; ph < Pattern.Phrases.Count; ph++)
        {
            var phrase = Pattern.Phrases[ph];
            // Transition i is taken to sit between Notes[i] and Notes[i+1], so a phrase needs at
            // least one more note than it has transitions.
            for (var i = 0; i < phrase.Transitions.Count; i++)
            {
                var current = phrase.Notes[i];
                var next = phrase.Notes[i + 1];
                var midX = (Scale.TickToX(current.EndTick) + Scale.TickToX(next.StartTick)) / 2;
                if (Math.Abs(pos.X - midX) < 10 && Math.Abs(pos.Y - MarkY) < 12)
                {
                    TransitionCycleRequested?.Invoke(ph, i);
                    e.Handled = true;
                    return;
                }
            }
        }
    }

    private void DrawPhrase(DrawingContext dc, WindPhrase phrase, int phraseIndex, TickScale vp, Rect bounds)
    {
        // A phrase with no notes draws nothing, not even its selection bar or boundary mark.
        if (phrase.Notes.Count == 0) return;

        var x1 = vp.TickToX(phrase.StartTick);
        var x2 = vp.TickToX(phrase.EndTick);

        // The bar is 3 pixels wide and drawn only when its left edge is at least partly on screen.
        if (phraseIndex == SelectedPhraseIndex && x1 > -3 && x1 < bounds.Width)
        {
            dc.DrawRectangle(_selectionBarBrush!, null, new Rect(x1, 0, 3, bounds.Height));
        }

        if (x2 > 0 && x1 < bounds.Width)
        {
            // The baseline sits 3 pixels above the bottom of the strip.
            var lineY = StripHeight - 3;
            dc.DrawLine(_phrasePen!, new Point(x1, lineY), new Point(x2, lineY));
        }

        for (var i = 0; i < phrase.Transitions.Count; i++)
        {
            var current = phrase.Notes[i];
            var next = phrase.Notes[i + 1];
            var midX = (vp.TickToX(current.EndTick) + vp.TickToX(next.StartTick)) / 2;
            // Marks more than 10 pixels past either edge are skipped, a margin that covers a slur
            // arc's 6-pixel half-width.
            if (midX < -10 || midX > bounds.Width + 10) continue;

            DrawTransitionMark(dc, phrase.Transitions[i], midX, MarkY);
        }

        // Phrase boundary tick mark
        if (phraseIndex < (Pattern?.Phrases.Count ?? 0) - 1)
        {
            // The ▽ sits 4 pixels right of the phrase end and is skipped when that point is off
            // screen.
            var tickX = x2 + 4;
            if (tickX > 0 && tickX < bounds.Width)
            {
                var tick = new FormattedText("▽", System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, Typeface.Default, 11, _breathBrush);
                dc.DrawText(tick, new Point(tickX, 2));
            }
        }
    }

    /// <summary>
    /// Each type gets its own symbol centered on x, and types not listed here draw nothing. A slur
    /// is an arc 12 pixels wide, staccato a 2-pixel dot, an accent a '&gt;' glyph shifted to center
    /// it, and a breath a smaller dot 4 pixels lower.
    /// </summary>
    private void DrawTransitionMark(DrawingContext dc, WindArticulationType art, double x, double y)
    {
        switch (art)
        {
            case WindArticulationType.Slur:
                var geo = new StreamGeometry();
                using (var gc = geo.Open())
                {
                    gc.BeginFigure(new Point(x - 6, y), false);
                    gc.ArcTo(new Point(x + 6, y), new Size(6, 4), 0, false, SweepDirection.CounterClockwise);
                }
                dc.DrawGeometry(null, _arcPen, geo);
                break;
            case WindArticulationType.Staccato:
                dc.DrawEllipse(_subTextBrush, null, new Point(x, y), 2, 2);
                break;
            case WindArticulationType.Accent:
                var text = new FormattedText(">", System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, Typeface.Default, 13, _subTextBrush);
                dc.DrawText(text, new Point(x - 4, y - 7));
                break;
            case WindArticulationType.Breath:
                dc.DrawEllipse(_subTextBrush, null, new Point(x, y + 4), 1.5, 1.5);
                break;
        }
    }

    private static void EnsureBrushes()
    {
        // The seven static brushes and pens are rebuilt only when ThemeBrushCache.Generation has
        // moved on since the last build.
        if (_gen == ThemeBrushCache.Generation) return;
        _gen = ThemeBrushCache.Generation;
        _bgBrush = KiwiStyle.MakeBrush(KiwiPalette.Mantle);
        _selectionBarBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        _subTextBrush = KiwiStyle.MakeBrush(KiwiPalette.SubText1);
        _breathBrush = KiwiStyle.MakeBrush(KiwiPalette.Neutral);
        _phraseBrush = KiwiStyle.MakeBrush(KiwiPalette.SubText0);
        _arcPen = KiwiStyle.MakePen(KiwiPalette.SubText0, 1.5);
        _phrasePen = KiwiStyle.MakePen(KiwiPalette.SubText0, 1.0);
    }
}
