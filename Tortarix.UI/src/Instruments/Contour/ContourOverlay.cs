/*
 * Lets the user sketch and edit a pitch contour over a piano-roll viewport by mapping between
 * pixels and normalized contour coordinates: time runs 0..1 across the pattern and pitch runs 0..1
 * from LowMidi to HighMidi. The pointer handlers share drag and freehand state. A left press on
 * empty space clears the view model and starts a stroke, moves extend it, and release reduces it
 * to turning points added to the view model. A left press on a point drags it, and a right press
 * deletes it. Render draws the sampled curve, any stroke in progress and the point markers, using
 * static pens shared by every instance.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Generative.Contour;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Instruments.Piano;

namespace Tortarix.UI.Instruments.Contour;

internal sealed class ContourOverlay
{
    public ContourCanvasViewModel VM { get; }
    public int LowMidi { get; set; }
    /// <summary>
    /// Pitch 0 maps to LowMidi and pitch 1 to HighMidi in every pixel conversion.
    /// </summary>
    public int HighMidi { get; set; } = 127;

    private static IBrush? _curveBrush = null;
    private static IBrush? _pointFillBrush = null;
    private static IBrush? _pointSelectedBrush = null;
    private static IPen   _curvePen   = null!;
    private static IPen   _pointPen   = null!;
    /// <summary>
    /// Theme generation the static brushes were last built for; EnsureBrushes compares against it.
    /// </summary>
    private static int    _themeGen   = -1;

    private const double PointRadius = 6;
    /// <summary>
    /// Larger than the drawn radius of 6, so a press within 14 px of a marker's center counts as a
    /// hit.
    /// </summary>
    private const double PointHitRadius = 14;

    public ContourOverlay(ContourCanvasViewModel vm)
    {
        VM = vm;
    }

    public bool OnPointerMoved(PointerEventArgs e, PianoRollViewport vp, long patternLengthTicks)
    {
        if (_freehandDrawing)
        {
            var pos = e.GetPosition((Avalonia.Visual?)e.Source);
            // Only pixels that move right are kept, so stroke times strictly increase; a move at
            // the same or a smaller X replaces the last Y instead, e.g. last (100,50) and move
            // (98,60) gives last (100,60).
            if (_freehandPixels.Count == 0 || pos.X > _freehandPixels[^1].X)
                _freehandPixels.Add(pos);
            else
                _freehandPixels[^1] = new Point(_freehandPixels[^1].X, pos.Y);
            return true;
        }

        if (_draggingIndex < 0)
            return false;

        var target = e.GetPosition((Avalonia.Visual?)e.Source);
        var cp = PixelToContour(target, vp, patternLengthTicks);
        VM.MovePoint(_draggingIndex, cp);
        // The index is re-read from the view model after the move, so later moves use whatever
        // index it reports as selected.
        _draggingIndex = VM.SelectedIndex;
        return true;
    }
    private int _draggingIndex = -1;

    private bool _freehandDrawing = false;
    private readonly System.Collections.Generic.List<Avalonia.Point> _freehandPixels = new();

    public bool OnPointerPressed(PointerPressedEventArgs e, PianoRollViewport vp, long patternLengthTicks)
    {
        // Pixel-to-time conversion divides by the pattern length, so empty patterns take no input.
        if (patternLengthTicks <= 0) return false;

        var pos = e.GetPosition((Avalonia.Visual?)e.Source);
        var ptrProp = e.GetCurrentPoint((Avalonia.Visual?)e.Source).Properties;

        if (ptrProp.IsRightButtonPressed)
        {
            int hit = HitTest(pos, vp, patternLengthTicks);
            if (hit >= 0)
            {
                VM.DeletePoint(hit);
                return true;
            }
            return false;
        }

        if (ptrProp.IsLeftButtonPressed)
        {
            if (VM.Points.Count > 0)
            {
                int hit = HitTest(pos, vp, patternLengthTicks);
                if (hit >= 0)
                {
                    _draggingIndex = hit;
                    VM.SelectedIndex = hit;
                    return true;
                }
            }
            // A left press that misses every point discards the whole contour before the new
            // stroke starts.
            VM.Clear();
            _freehandDrawing = true;
            _freehandPixels.Clear();
            _freehandPixels.Add(pos);
            return true;
        }

        return false;
    }

    public bool OnPointerReleased(PointerReleasedEventArgs e, PianoRollViewport vp, long patternLengthTicks)
    {
        if (_freehandDrawing)
        {
            _freehandDrawing = false;

            var ticks = new System.Collections.Generic.List<ContourPoint>(_freehandPixels.Count);
            foreach (var px in _freehandPixels)
            {
                var cp = PixelToContour(px, vp, patternLengthTicks);
                // Time is already clamped by PixelToContour, but pitch is not, so strokes above or
                // below the range are clamped here.
                ticks.Add(new ContourPoint(cp.Time, Math.Clamp(cp.Pitch, 0f, 1f)));
            }
            _freehandPixels.Clear();

            var controls = ExtractControlPoints(ticks);
            foreach (var cp in controls)
                VM.AddPoint(cp);

            // Clears any drag index left over from an earlier press.
            _draggingIndex = -1;
            return true;
        }

        if (_draggingIndex < 0) return false;
        _draggingIndex = -1;
        return true;
    }

    public void Render(DrawingContext dc, PianoRollViewport vp, long patternLengthTicks)
    {
        // Runs before the length check, so pens exist even when nothing is drawn.
        EnsureBrushes();
        if (patternLengthTicks <= 0) return;

        var points = VM.Points;
        if (points.Count >= 2)
            DrawSpline(dc, vp, points, patternLengthTicks);

        if (_freehandDrawing && _freehandPixels.Count >= 2)
        {
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                gc.BeginFigure(_freehandPixels[0], false);
                for (int i = 1; i < _freehandPixels.Count; i++)
                    gc.LineTo(_freehandPixels[i]);
            }
            dc.DrawGeometry(null, _curvePen, geo);
        }

        for (int i = 0; i < points.Count; i++)
        {
            var pt = points[i];
            var px = ContourToPixel(pt, vp, patternLengthTicks);
            var brush = i == VM.SelectedIndex ? _pointSelectedBrush : _pointFillBrush;
            dc.DrawEllipse(brush, _pointPen, px, PointRadius, PointRadius);
        }
    }

    private Point ContourToPixel(ContourPoint cp, PianoRollViewport vp, long patternLengthTicks)
    {
        long tick = (long)(cp.Time * patternLengthTicks);
        double x = vp.TickToX(tick);
        float midiF = LowMidi + cp.Pitch * (HighMidi - LowMidi);
        // Pitch is truncated to a whole note and drawn at its row center; with LowMidi 48 and
        // HighMidi 72, pitch 0.5 gives 60, and 0.52 also gives 60.
        int midi = (int)midiF;
        double y = vp.MidiToY(midi) + vp.RowHeight * 0.5;
        return new Point(x, y);
    }

    private void DrawSpline(DrawingContext dc, PianoRollViewport vp, System.Collections.Generic.IReadOnlyList<ContourPoint> points, long patternLengthTicks)
    {
        var contour = new PhraseContour(points);
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            // The curve starts at the sampled value rather than the stored pitch, so it matches
            // the PhraseContour interpolation.
            float firstY = contour.SampleAt(points[0].Time);
            var p = ContourToPixel(new ContourPoint(points[0].Time, firstY), vp, patternLengthTicks);
            gc.BeginFigure(p, false);

            float tStart = points[0].Time;
            float tEnd = points[^1].Time;
            // Only the span from the first to the last point is drawn, as 120 straight segments.
            const int steps = 120;
            for (int s = 1; s <= steps; s++)
            {
                float t = tStart + (tEnd - tStart) * s / (float)steps;
                float y = contour.SampleAt(t);
                var px = ContourToPixel(new ContourPoint(t, y), vp, patternLengthTicks);
                gc.LineTo(px);
            }
        }
        dc.DrawGeometry(null, _curvePen, geo);
    }
    private static void EnsureBrushes()
    {
        if (_themeGen == ThemeBrushCache.Generation) return;
        _themeGen = ThemeBrushCache.Generation;
        _curveBrush = new SolidColorBrush(Color.Parse(KiwiPalette.Lime));
        _pointFillBrush = new SolidColorBrush(Color.Parse(KiwiPalette.Lime));
        _pointSelectedBrush = new SolidColorBrush(Color.Parse(KiwiPalette.Neutral));
        _curvePen = new Pen(_curveBrush, 2);
        _pointPen = new Pen(new SolidColorBrush(Color.Parse(KiwiPalette.Text)), 1);
    }

    private System.Collections.Generic.List<ContourPoint> ExtractControlPoints(System.Collections.Generic.List<ContourPoint> raw)
    {
        // Zero or one sample is returned as a copy with no smoothing.
        if (raw.Count < 2)
            return new System.Collections.Generic.List<ContourPoint>(raw);

        // Three-point moving average; end samples average only two, e.g. pitches 0.2, 0.5, 0.8
        // give 0.35 at the start and 0.5 in the middle.
        var smoothed = new ContourPoint[raw.Count];
        for (int i = 0; i < raw.Count; i++)
        {
            float sum = 0; int cnt = 0;
            for (int j = Math.Max(0, i - 1); j <= Math.Min(raw.Count - 1, i + 1); j++)
            { sum += raw[j].Pitch; cnt++; }
            smoothed[i] = new ContourPoint(raw[i].Time, sum / cnt);
        }

        int range = HighMidi - LowMidi;
        // The threshold is 1.5 semitones in normalized units, e.g. a 24-note range gives 0.0625;
        // it falls back to 0.03 when the range is not positive.
        float threshold = range > 0 ? 1.5f / range : 0.03f;
        float dur = smoothed[^1].Time - smoothed[0].Time;
        const float minGap = 0.05f;
        const float gapRatio = 0.094f;
        // The numerator equals dur, so minTime is 0.094 whenever the stroke has duration and 0.05
        // otherwise.
        float minTime = dur > 0f ? gapRatio * (smoothed[^1].Time - smoothed[0].Time) / dur : minGap;

        var cps = new System.Collections.Generic.List<ContourPoint> { smoothed[0] };
        int prevDir = 0;

        for (int i = 1; i < smoothed.Length - 1; i++)
        {
            float endTime = smoothed[i].Time + minTime;
            int j = i + 1;
            // Looks ahead to the first sample at least minTime later, stopping at the last sample.
            while (j < smoothed.Length - 1 && smoothed[j].Time < endTime)
                j++;

            float futurePitch = smoothed[j].Pitch;
            float df = futurePitch - smoothed[i].Pitch;
            // Direction is +1, −1, or 0 when the change stays within the threshold.
            int dir = df > threshold ? 1 : df < -threshold ? -1 : 0;

            // A sample is kept wherever the direction changes, including between rising or falling
            // and flat, but not across a run of flat steps. Because prevDir starts at 0, the first
            // non-flat step is kept.
            if (dir != prevDir && (prevDir != 0 || dir != 0))
                cps.Add(smoothed[i]);
            prevDir = dir;
        }

        // The first and last samples are always kept, so any stroke of two or more samples yields
        // at least two points.
        cps.Add(smoothed[^1]);
        return cps;
    }

    private int HitTest(Point pos, PianoRollViewport vp, long patternLengthTicks)
    {
        var points = VM.Points;
        for (int i = 0; i < points.Count; i++)
        {
            var px = ContourToPixel(points[i], vp, patternLengthTicks);
            double dx = pos.X - px.X;
            double dy = pos.Y - px.Y;
            // Compares squared distances and returns the first point in list order within the
            // radius.
            if (dx * dx + dy * dy <= PointHitRadius * PointHitRadius)
                return i;
        }
        return -1;
    }
    private ContourPoint PixelToContour(Point pos, PianoRollViewport vp, long patternLengthTicks)
    {
        // Time is clamped into 0..1; pitch is left unclamped, so positions outside the range give
        // values below 0 or above 1.
        float t = Math.Clamp((float)vp.XToTick(pos.X) / patternLengthTicks, 0f, 1f);
        var midiD = vp.YToMidi(pos.Y);
        float pitch = (float)(midiD - LowMidi) / (float)(HighMidi - LowMidi);
        return new ContourPoint(t, pitch);
    }
}
