/*
 * Draws a 30-pixel strip for a bowed-strings pattern and turns pointer input on it into requests.
 * Render hands each stroke in Pattern.Strokes to DrawStroke, which draws a baseline, a
 * bow-direction glyph at the stroke's midpoint, a mark between each pair of neighbouring notes and
 * an icon above each note that has an effect. OnPointerMoved and OnPointerPressed map ticks to x
 * through Scale in the same way, so hit tests line up with what was drawn. A press only raises
 * TransitionCycleRequested or EffectCycleRequested with stroke and note indices and leaves the
 * pattern change to subscribers. Brushes and pens are static, shared by every instance and rebuilt
 * by EnsureBrushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.BowedStrings;

using Tortarix.UI.Core.Theme;
using Tortarix.UI.Instruments.Shared;

namespace Tortarix.UI.Instruments.Strings;

/// <summary>
/// Strip showing the bow direction (∏ down-bow, V up-bow) at the centre of each stroke,
/// articulation marks at note transitions and per-note effect icons.
/// </summary>
internal sealed class BowArticulationStrip : Control
{
    private const double StripHeight = 30;
    /// <summary>
    /// Row for transition marks; the stroke baseline sits lower, at StripHeight - 3 = 27.
    /// </summary>
    private const double MarkY = 18;
    private const double DirectionY = 4;
    /// <summary>
    /// EffectY is used only as a 10-pixel distance: the hover and click radius and the culling
    /// margin. Effect icons are drawn at DirectionY + 1.
    /// </summary>
    private const double EffectY = 10;

    public BowedStringsPattern? Pattern { get; set; }
    public TickScale? Scale { get; set; }
    /// <summary>
    /// Arguments are the stroke index and the transition index within that stroke.
    /// </summary>
    public event System.Action<int, int>? TransitionCycleRequested;
    /// <summary>
    /// -1 selects nothing; setting it does not repaint, so the caller must invalidate.
    /// </summary>
    public int SelectedStrokeIndex { get; set; } = -1;
    /// <summary>
    /// Arguments are the stroke index and the note index within that stroke.
    /// </summary>
    public event System.Action<int, int>? EffectCycleRequested;

    public BowArticulationStrip()
    {
        Height = StripHeight;
        ClipToBounds = true;
        // The repaint runs EnsureBrushes, which rebuilds the shared brushes only if
        // ThemeBrushCache.Generation has moved.
        KiwiPalette.ThemeChanged += () => InvalidateVisual();
    }

    private static ISolidColorBrush? _bgBrush;
    private static ISolidColorBrush? _selectionBarBrush;
    private static ISolidColorBrush? _subTextBrush;
    private static ISolidColorBrush? _directionBrush;
    private static IPen? _arcPen;
    private static IPen? _strokePen;
    /// <summary>
    /// Theme cache generation the static brushes were built for; -1 means they have not been built
    /// yet.
    /// </summary>
    private static int _gen = -1;

    public override void Render(DrawingContext dc)
    {
        EnsureBrushes();
        Rect bounds = Bounds;

        // The background is painted before the null check, so a strip with no pattern still shows
        // the theme colour.
        dc.DrawRectangle(_bgBrush!, null, new Rect(bounds.Size));

        if (Pattern is null || Scale is null) return;

        for (int si = 0; si < Pattern.Strokes.Count; si++)
        {
            BowStroke stroke = Pattern.Strokes[si];
            DrawStroke(dc, stroke, si, Scale, bounds);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Pattern is null || Scale is null) return;
        Point pos = e.GetPosition(this);
        string? tip = null;

        // The outer loop stops once a tip is found; the inner breaks leave only their own loop.
        for (int si = 0; si < Pattern.Strokes.Count && tip is null; si++)
        {
            BowStroke stroke = Pattern.Strokes[si];
            if (stroke.Notes.Count == 0) continue;

            // The direction glyph is hit within 10 px of the stroke midpoint and in the top 16 px.
            double sx = Scale.TickToX(stroke.StartTick),
                   ex = Scale.TickToX(stroke.EndTick),
                   mx = (sx + ex) / 2;

            // Bow direction tooltip
            if (Math.Abs(pos.X - mx) < EffectY && pos.Y < 16)
            {
                tip = stroke.Direction == BowDirection.DownBow
                    ? "Down-bow — strong stroke, bow pulls downward"
                    : "Up-bow — lighter stroke, bow pushes upward";
                break;
            }
            // Transition tooltips
            for (int i = 0; i < stroke.Transitions.Count; i++)
            {
                // Transition i lies between note i and note i+1, so Transitions must have fewer
                // entries than Notes.
                NoteEvent n = stroke.Notes[i], next = stroke.Notes[i + 1];
                double transition = (Scale.TickToX(n.EndTick) + Scale.TickToX(next.StartTick)) / 2;
                if (Math.Abs(pos.X - transition) < EffectY && Math.Abs(pos.Y - MarkY) < EffectY)
                {
                    // An unlisted style leaves tip null, so the effect checks and later strokes
                    // are still tried.
                    tip = stroke.Transitions[i] switch
                    {
                        BowingStyle.Legato => "Legato — smooth, connected bow motion",
                        BowingStyle.Detache => "Détaché — separate bow stroke per note",
                        BowingStyle.Accent => "Accent — sharp, heavy attack",
                        BowingStyle.Staccato => "Staccato — short, stopped note",
                        BowingStyle.Tenuto => "Tenuto — full duration, slight emphasis",
                        BowingStyle.Sforzando => "Sforzando — sudden loud attack",
                        _ => null,
                    };
                    break;
                }
            }
            // Per-note effect tooltips
            for (int i = 0; i < stroke.Notes.Count && i < stroke.Effects.Count; i++)
            {
                // Effects pair with Notes by index; the loop stops at the shorter list, so Effects
                // may be shorter than Notes.
                if (stroke.Effects[i] == NoteEffect.None) continue;
                NoteEvent note = stroke.Notes[i];
                double noteMidX = (Scale.TickToX(note.StartTick) + Scale.TickToX(note.EndTick)) / 2;
                // Effect hover counts only above the mark row, so it does not overlap the
                // transition targets around MarkY.
                if (Math.Abs(pos.X - noteMidX) < EffectY && pos.Y < MarkY)
                {
                    tip = stroke.Effects[i] switch
                    {
                        NoteEffect.Vibrato => "Vibrato — periodic pitch oscillation",
                        NoteEffect.Glissando => "Glissando — pitch slide into the note",
                        _ => null,
                    };
                    break;
                }
            }
        }
        // A null tip with IsOpen false clears the tooltip once the pointer leaves every target.
        ToolTip.SetTip(this, tip);
        ToolTip.SetIsOpen(this, tip is not null);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Pattern is null || Scale is null) return;
        Point pos = e.GetPosition(this);
        bool isRight = e.GetCurrentPoint(this).Properties.IsRightButtonPressed;

        for (int si = 0; si < Pattern.Strokes.Count; si++)
        {
            BowStroke stroke = Pattern.Strokes[si];

            if (isRight)
            {
                // A right-click first tests the effect slot over each note (12 px across, above
                // MarkY). A hit raises EffectCycleRequested even when the note has no effect yet;
                // a miss falls through to the transition test for the same stroke.
                for (int i = 0; i < stroke.Notes.Count; i++)
                {
                    NoteEvent note = stroke.Notes[i];
                    double center = (Scale.TickToX(note.StartTick) + Scale.TickToX(note.EndTick)) / 2;
                    if (Math.Abs(pos.X - center) < 12 && pos.Y < MarkY)
                    {
                        EffectCycleRequested?.Invoke(si, i); e.Handled = true; return;
                    }
                }
            }

            // Transition clicks work for either button, within 10 px across and 12 px vertically
            // around MarkY. The first hit in stroke order wins and marks the event handled.
            for (int i = 0; i < stroke.Transitions.Count; i++)
            {
                NoteEvent n = stroke.Notes[i], next = stroke.Notes[i + 1];
                double transition = (Scale.TickToX(n.EndTick) + Scale.TickToX(next.StartTick)) / 2;
                if (Math.Abs(pos.X - transition) < EffectY && Math.Abs(pos.Y - MarkY) < 12)
                {
                    TransitionCycleRequested?.Invoke(si, i); e.Handled = true; return;
                }
            }
        }
    }

    private void DrawEffectIcon(DrawingContext dc, NoteEffect effect, double x)
    {
        // Effects without a glyph draw nothing; the bold glyph is shifted 4 px left to sit near
        // the note's centre.
        string? icon = effect switch
        {
            NoteEffect.Vibrato => "~",
            NoteEffect.Glissando => "/",
            _ => null,
        };
        if (icon is null) return;
        FormattedText text = new(icon, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
            13, _directionBrush!);
        dc.DrawText(text, new Point(x - 4, DirectionY + 1));
    }

    private void DrawStroke(DrawingContext dc, BowStroke stroke, int strokeIndex,
                            TickScale vp, Rect bounds)
    {
        // A stroke with no notes draws nothing, not even the selection bar.
        if (stroke.Notes.Count == 0) return;
        double sx = vp.TickToX(stroke.StartTick),
               ex = vp.TickToX(stroke.EndTick);

        // Selection indicator — vertical bar at stroke left edge
        if (strokeIndex == SelectedStrokeIndex && sx > -3 && sx < bounds.Width)
        {
            // The bar is 3 px wide, so the -3 bound keeps it while any part can still be seen.
            dc.DrawRectangle(_selectionBarBrush!, null,
                new Rect(sx, 0, 3, bounds.Height));
        }

        // The baseline is drawn only when the stroke overlaps the visible width.
        if (ex > 0 && sx < bounds.Width)
        {
            double sY = StripHeight - 3;
            dc.DrawLine(_strokePen!, new Point(sx, sY), new Point(ex, sY));
        }

        // The glyph is skipped when the midpoint is off-screen, even if part of the stroke is
        // visible.
        double mx = (sx + ex) / 2;
        if (mx > 0 && mx < bounds.Width)
        {
            FormattedText dirText = new(
                stroke.Direction == BowDirection.DownBow ? "∏" : "V",
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                11, _directionBrush!);
            dc.DrawText(dirText, new Point(mx - 4, DirectionY));
        }

        // Draw transition marks at boundaries
        for (int i = 0; i < stroke.Transitions.Count; i++)
        {
            NoteEvent n = stroke.Notes[i], next = stroke.Notes[i + 1];
            // The mark goes at the middle of the gap: a note ending at x 100 and the next starting
            // at x 110 put it at 105.
            double transition = (vp.TickToX(n.EndTick) + vp.TickToX(next.StartTick)) / 2;
            // A 10 px margin on both sides keeps marks that are only partly visible.
            if (transition < -10 || transition > bounds.Width + EffectY) continue;
            DrawTransitionMark(dc, stroke.Transitions[i], transition, MarkY);
        }

        // Draw per-note effect icons
        for (int i = 0; i < stroke.Notes.Count && i < stroke.Effects.Count; i++)
        {
            if (stroke.Effects[i] == NoteEffect.None) continue;
            NoteEvent note = stroke.Notes[i];
            double center = (vp.TickToX(note.StartTick) + vp.TickToX(note.EndTick)) / 2;
            if (center < -10 || center > bounds.Width + EffectY) continue;
            DrawEffectIcon(dc, stroke.Effects[i], center);
        }
    }

    /// <summary>
    /// Each style is drawn around x on row y; styles without a case draw nothing.
    /// </summary>
    private void DrawTransitionMark(DrawingContext dc, BowingStyle style, double x, double y)
    {
        switch (style)
        {
            case BowingStyle.Legato:
                {
                    var geo = new StreamGeometry();
                    using (StreamGeometryContext ctx = geo.Open())
                    {
                        ctx.BeginFigure(new Point(x - 6, y), false);
                        // A 12-pixel-wide arc with radii 6 by 4, ending 6 px either side of x.
                        ctx.ArcTo(new Point(x + 6, y), new Size(6, 4), 0, false, SweepDirection.CounterClockwise, true);
                    }
                    dc.DrawGeometry(null, _arcPen, geo);
                    break;
                }
            case BowingStyle.Detache:
                dc.DrawEllipse(_subTextBrush!, null, new Point(x, y), 2, 2);
                break;
            case BowingStyle.Accent:
                {
                    FormattedText txt = new(">",
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                        13, _subTextBrush!);
                    dc.DrawText(txt, new Point(x - 4, y - 7));
                    break;
                }
            case BowingStyle.Staccato:
                // The staccato dot sits 4 px below the row, under where other marks are centred.
                dc.DrawEllipse(_subTextBrush!, null, new Point(x, y + 4), 1.5, 1.5);
                break;
            case BowingStyle.Tenuto:
                // Tenuto is a flat 10-pixel line drawn with the arc pen.
                dc.DrawLine(_arcPen!, new Point(x - 5, y), new Point(x + 5, y));
                break;
            case BowingStyle.Sforzando:
                {
                    FormattedText txt = new("sfz",
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface(FontFamily.Default, FontStyle.Italic, FontWeight.Normal, FontStretch.Normal),
                        11, _subTextBrush!);
                    dc.DrawText(txt, new Point(x - 8, y - 6));
                    break;
                }
        }
    }

    private static void EnsureBrushes()
    {
        // The early exit keeps brushes across frames. The first instance to render after a
        // generation change rebuilds them for every instance.
        if (_gen == ThemeBrushCache.Generation) return;
        _gen = ThemeBrushCache.Generation;
        _bgBrush = KiwiStyle.MakeBrush(KiwiPalette.Mantle);
        _selectionBarBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        _subTextBrush = KiwiStyle.MakeBrush(KiwiPalette.SubText1);
        _directionBrush = KiwiStyle.MakeBrush(KiwiPalette.SubText0);
        _arcPen = KiwiStyle.MakePen(KiwiPalette.SubText0, 1.5);
        _strokePen = KiwiStyle.MakePen(KiwiPalette.SubText0, 1);
    }
}
