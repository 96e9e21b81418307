/*
 * Draws a pattern's pitch-bend curve in a 30-pixel lane and lets the user edit it. Render maps
 * each bend event's tick through the TickScale to x and its value to y around the vertical center,
 * joins the points with a polyline and dots the visible ones. A press captures the pointer and
 * starts a drag. Each press and move adds or moves one point in Pattern.BendEvents in place and
 * keeps that list sorted by tick. Release raises BendChanged once. Brushes are static and rebuilt
 * only when the theme cache generation changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Wind;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Instruments.Shared;
using Brushes = Avalonia.Media.Brushes;

namespace Tortarix.UI.Instruments.Wind;

internal sealed class PitchBendLane : Control
{
    private const double LaneHeight = 30;
    /// <summary>
    /// Bend values are kept within ±MaxBend, and a value of MaxBend is drawn 2 pixels from the top
    /// edge.
    /// </summary>
    private const short MaxBend = 8191;
    public WindPattern? Pattern { get; set; }
    public TickScale? Scale { get; set; }

    /// <summary>
    /// Raised only when a drag ends, not for each point moved during it.
    /// </summary>
    public event Action? BendChanged;

    // Brushes derived via ThemeBrushCache. To add a new color, must add it to EnsureBrushes.
    private static ISolidColorBrush? _bgBrush;
    private static ISolidColorBrush? _curveBrush;
    private static IPen? _centerPen;
    private static IPen? _curvePen;
    /// <summary>
    /// Generation the static brushes were built for; shared by all lanes, so one rebuild serves
    /// every instance.
    /// </summary>
    private static int _gen = -1;
    private bool _isDragging;

    public PitchBendLane()
    {
        Height = LaneHeight;
        ClipToBounds = true;
        // Every lane redraws on a theme change; the brushes themselves are refreshed lazily by
        // EnsureBrushes in Render.
        KiwiPalette.ThemeChanged += () => InvalidateVisual();
    }

    public override void Render(DrawingContext dc)
    {
        EnsureBrushes();
        var bounds = Bounds;
        dc.DrawRectangle(_bgBrush!, null, new Rect(bounds.Size));

        var centerY = bounds.Height / 2;
        dc.DrawLine(_centerPen!, new Point(0, centerY), new Point(bounds.Width, centerY));

        // Background and center line are drawn even with no pattern or scale.
        if (Pattern == null || Scale == null) return;

        var bends = Pattern.BendEvents;
        if (bends.Count == 0) return;

        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            var first = true;
            foreach (var evt in bends)
            {
                var x = Scale.TickToX(evt.Tick);
                // With a 30-pixel lane, centerY is 15 and the usable half-height 13, so a value of
                // 4096 gives y ≈ 15 − 0.5×13 = 8.5 and −8191 gives 28.
                var y = centerY - evt.Value / (double)MaxBend * (centerY - 2);
                if (first) { gc.BeginFigure(new Point(x, y), false); first = false; }
                else gc.LineTo(new Point(x, y));
            }
        }
        // The polyline covers all events and relies on ClipToBounds, while dots off screen are
        // skipped below.
        dc.DrawGeometry(null, _curvePen, geo);

        foreach (var evt in bends)
        {
            var x = Scale.TickToX(evt.Tick);
            // The 4-pixel margin keeps a 3-pixel dot partly visible when its center is just past
            // an edge.
            if (x < -4 || x > bounds.Width + 4) continue;
            var y = centerY - evt.Value / (double)MaxBend * (centerY - 2);
            dc.DrawEllipse(_curveBrush, null, new Point(x, y), 3, 3);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Moves without a prior press in this lane are ignored.
        if (!_isDragging || Pattern == null || Scale == null) return;
        AddOrUpdateBendPoint(e.GetPosition(this), Scale);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Pattern == null || Scale == null) return;
        _isDragging = true;
        // Capture keeps move and release events coming to this lane even after the pointer leaves
        // it.
        e.Pointer.Capture(this);
        AddOrUpdateBendPoint(e.GetPosition(this), Scale);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_isDragging)
        {
            _isDragging = false;
            e.Pointer.Capture(null);
            BendChanged?.Invoke();
        }
    }

    private void AddOrUpdateBendPoint(Point pos, TickScale vp)
    {
        // The tick is clamped to 0..LengthTicks so points can't fall outside the pattern.
        var tick = vp.XToTick(pos.X);
        if (tick < 0) tick = 0;
        if (Pattern != null && tick > Pattern.LengthTicks) tick = Pattern.LengthTicks;

        var centerY = Bounds.Height / 2;
        // The inverse of Render's mapping, with positive values above center. For example, centerY
        // 15 and pos.Y 2 give (13/13)×8191 = 8191, while pos.Y 0 gives about 9451 and is clamped
        // to 8191.
        var value = (short)Math.Clamp((centerY - pos.Y) / (centerY - 2) * MaxBend, -MaxBend, MaxBend);

        var bends = Pattern!.BendEvents;
        // About 10 pixels expressed in ticks, never below 1; TickWidth is floored at 0.01 so the
        // division can't be by zero. For example, TickWidth 0.05 gives 200 ticks.
        var threshold = Math.Max(1, (long)(10.0 / Math.Max(vp.TickWidth, 0.01)));
        for (var i = 0; i < bends.Count; i++)
        {
            // Updates the first point within range instead of adding a near-duplicate. It replaces
            // that point's tick as well, so the list is sorted again afterwards.
            if (Math.Abs(bends[i].Tick - tick) < threshold)
            {
                bends[i] = new MidiEvent.PitchBend(tick, value);
                bends.Sort((a, b) => a.Tick.CompareTo(b.Tick));
                InvalidateVisual();
                return;
            }
        }

        // With no point in range a new one is appended, and the re-sort keeps Render's polyline
        // running left to right.
        bends.Add(new MidiEvent.PitchBend(tick, value));
        bends.Sort((a, b) => a.Tick.CompareTo(b.Tick));
        InvalidateVisual();
    }

    private static void EnsureBrushes()
    {
        if (_gen == ThemeBrushCache.Generation) return;
        _gen = ThemeBrushCache.Generation;
        _bgBrush = KiwiStyle.MakeBrush(KiwiPalette.Mantle);
        _curveBrush = KiwiStyle.MakeBrush(KiwiPalette.Neutral);
        _centerPen = KiwiStyle.MakePen(KiwiPalette.Overlay1, 0.5);
        _curvePen = KiwiStyle.MakePen(KiwiPalette.Neutral, 1.5);
    }
}
