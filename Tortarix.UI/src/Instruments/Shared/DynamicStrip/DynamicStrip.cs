/*
 * Draws and edits per-segment dynamics across a pattern. Ticks map linearly to x across the
 * control width, and each dynamic level maps to a fixed height. Pressing near a segment endpoint
 * starts a drag and captures the pointer. Each move rewrites that endpoint's level on the view
 * model's segment object and repaints. Release raises DynamicsChanged with the final levels and
 * ends the capture. Draw relies on the brushes and pens created in OnThemeChanged.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Shared.DynamicStrip;

/// <summary>
/// Horizontal dynamic envelope bar. Each phrase segment renders a line segment
/// rising from Start level (left) to End level (right). Tap/drag an endpoint
/// to change a level.
/// </summary>
internal sealed class DynamicStrip : KiwiControl<DynamicStripViewModel>
{
    /// <summary>
    /// The pointer must be within this many pixels of an endpoint to grab it.
    /// </summary>
    private const double HitRadius = 10;
    private const double HandleRadius = 4;
    private const double LabelOffsetX = 6;
    private const double LabelOffsetY = -12;
    private const double TopPadding = 4;

    private ISolidColorBrush _bgBrush = null!;
    /// <summary>
    /// -1 means no drag is in progress. Otherwise this holds the Index of the dragged segment,
    /// which is looked up again in Segments on every move and on release.
    /// </summary>
    private int _dragSegmentIndex = -1;
    /// <summary>
    /// Selects which endpoint of the dragged segment moves: Start when true, End otherwise.
    /// </summary>
    private bool _dragIsStart;
    private IPen? _envelopePen;
    private IPen? _gridPen;
    private ISolidColorBrush _handleBrush = null!;
    private ISolidColorBrush _labelBrush = null!;

    public DynamicStrip() : base(new DynamicStripViewModel())
    {
        MinHeight = 50;
        Height = 50;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>Fires when the player changes a segment's dynamics by dragging.</summary>
    public event Action<int, DynamicLevel, DynamicLevel>? DynamicsChanged;

    protected override void Draw(DrawingContext dc)
    {
        var bounds = Bounds;
        dc.DrawRectangle(_bgBrush, null, new Rect(bounds.Size));

        // With a zero or negative length there is no usable tick scale, so only the background is
        // drawn.
        if (VM.PatternLengthTicks <= 0)
        {
            return;
        }

        var pxPerTick = bounds.Width / VM.PatternLengthTicks;
        DrawBeatGrid(dc, bounds, pxPerTick);

        // Segments without notes get no line, handles or labels, and the press handler skips them
        // too.
        foreach (var segment in VM.Segments)
        {
            if (!segment.HasNotes)
            {
                continue;
            }

            DrawSegment(dc, segment, pxPerTick, bounds.Height);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragSegmentIndex < 0)
        {
            return;
        }

        var seg = FindSegment(_dragSegmentIndex);
        if (seg is null)
        {
            return;
        }

        var pos = e.GetPosition(this);
        // The level changes continuously while dragging, but DynamicsChanged fires only once, on
        // release.
        var level = YToLevel(pos.Y, Bounds.Height);
        if (_dragIsStart)
        {
            // Writes the level straight into the segment object held by the view model, so its
            // data changes during the drag.
            seg.Dynamics.Start = level;
        }
        else
        {
            seg.Dynamics.End = level;
        }

        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (VM.PatternLengthTicks <= 0)
        {
            return;
        }

        var pos = e.GetPosition(this);
        var pxPerTick = Bounds.Width / VM.PatternLengthTicks;

        foreach (var segment in VM.Segments)
        {
            if (!segment.HasNotes)
            {
                continue;
            }

            var (startPt, endPt) = SegmentEndpoints(segment, pxPerTick, Bounds.Height);
            var dStart = Distance(pos, startPt);
            var dEnd = Distance(pos, endPt);

            // When both endpoints are within reach, the nearer one wins and ties go to Start. The
            // first matching segment in list order takes the press.
            if (dStart <= HitRadius && dStart <= dEnd)
            {
                BeginDrag(e, segment.Index, isStart: true);
                return;
            }

            if (dEnd <= HitRadius)
            {
                BeginDrag(e, segment.Index, isStart: false);
                return;
            }
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragSegmentIndex < 0)
        {
            return;
        }

        var seg = FindSegment(_dragSegmentIndex);
        if (seg is not null)
        {
            DynamicsChanged?.Invoke(_dragSegmentIndex, seg.Dynamics.Start, seg.Dynamics.End);
        }

        _dragSegmentIndex = -1;
        // Releases the capture taken in BeginDrag, ending the drag.
        e.Pointer.Capture(null);
    }

    protected override void OnThemeChanged()
    {
        _bgBrush = KiwiStyle.MakeBrush(KiwiPalette.Mantle);
        _labelBrush = KiwiStyle.MakeBrush(KiwiPalette.SubText1);
        _handleBrush = KiwiStyle.MakeBrush(KiwiPalette.Primary);
        _envelopePen = KiwiStyle.MakePen(KiwiPalette.Primary, 2);
        _gridPen = KiwiStyle.MakePen(KiwiPalette.Overlay0, 0.5);
    }

    private void BeginDrag(PointerPressedEventArgs e, int segmentIndex, bool isStart)
    {
        _dragSegmentIndex = segmentIndex;
        _dragIsStart = isStart;
        e.Pointer.Capture(this);
        // Marks the press handled so it does not propagate further.
        e.Handled = true;
    }

    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private void DrawBeatGrid(DrawingContext dc, Rect bounds, double pxPerTick)
    {
        // Lines are drawn every 480 ticks, starting at x = 0.
        const long ticksPerBeat = 480;
        for (long tick = 0; tick < VM.PatternLengthTicks; tick += ticksPerBeat)
        {
            var x = tick * pxPerTick;
            dc.DrawLine(_gridPen!, new Point(x, 0), new Point(x, bounds.Height));
        }
    }

    private void DrawSegment(DrawingContext dc, DynamicSegment segment,
        double pxPerTick, double height)
    {
        var (startPt, endPt) = SegmentEndpoints(segment, pxPerTick, height);

        dc.DrawLine(_envelopePen!, startPt, endPt);

        dc.DrawEllipse(_handleBrush, null, startPt, HandleRadius, HandleRadius);
        dc.DrawEllipse(_handleBrush, null, endPt, HandleRadius, HandleRadius);

        var startLabel = Text(segment.Dynamics.Start.ToString().ToLower(), 11, _labelBrush);
        dc.DrawText(startLabel, new Point(startPt.X + LabelOffsetX, startPt.Y + LabelOffsetY));

        // The end label is skipped when both levels match, so a flat segment shows a single label.
        if (segment.Dynamics.Start != segment.Dynamics.End)
        {
            var endLabel = Text(segment.Dynamics.End.ToString().ToLower(), 11, _labelBrush);
            dc.DrawText(endLabel, new Point(endPt.X + LabelOffsetX, endPt.Y + LabelOffsetY));
        }
    }

    private DynamicSegment? FindSegment(int index)
    {
        foreach (var segment in VM.Segments)
        {
            if (segment.Index == index)
            {
                return segment;
            }
        }

        return null;
    }

    /// <summary>
    /// Levels map to fractions from 0.0 to 1.0 in steps of 0.2; any other value is drawn as MF.
    /// </summary>
    private static double LevelToNormalized(DynamicLevel level) => level switch
    {
        DynamicLevel.Silence => 0.0,
        DynamicLevel.PP => 0.2,
        DynamicLevel.P => 0.4,
        DynamicLevel.MF => 0.6,
        DynamicLevel.F => 0.8,
        DynamicLevel.FF => 1.0,
        _ => 0.6
    };

    /// <summary>
    /// Louder levels sit higher. TopPadding shifts everything down 4 px, so FF lands at y = 4 and
    /// Silence at height + 4.
    /// </summary>
    private static double LevelToY(DynamicLevel level, double height) =>
        height * (1.0 - LevelToNormalized(level)) + TopPadding;

    private static SegmentEndpointsResult SegmentEndpoints(DynamicSegment segment,
        double pxPerTick, double height)
    {
        var startX = segment.StartTick * pxPerTick;
        var endX = segment.EndTick * pxPerTick;
        var startY = LevelToY(segment.Dynamics.Start, height);
        var endY = LevelToY(segment.Dynamics.End, height);
        return new SegmentEndpointsResult(new Point(startX, startY), new Point(endX, endY));
    }

    private static DynamicLevel YToLevel(double y, double height)
    {
        // Reverses LevelToY, with thresholds halfway between the level fractions so each level
        // owns a 0.2-wide band. On a 50 px strip, y = 20 gives 1 − 16/50 = 0.68, which is MF.
        var normalized = Math.Clamp(1.0 - (y - TopPadding) / height, 0.0, 1.0);
        return normalized switch
        {
            < 0.1 => DynamicLevel.Silence,
            < 0.3 => DynamicLevel.PP,
            < 0.5 => DynamicLevel.P,
            < 0.7 => DynamicLevel.MF,
            < 0.9 => DynamicLevel.F,
            _ => DynamicLevel.FF
        };
    }

    private readonly record struct SegmentEndpointsResult(Point Start, Point End);
}
