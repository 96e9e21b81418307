/*
 * Stateless helpers for drawing a rotary knob: a background arc, a value arc that grows with the
 * value, the value as text in the centre, and a label below. ComputeDragValue maps vertical
 * pointer travel since the drag began to a new clamped value, which callers can pass back into
 * DrawKnob.
 */
using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;
using System;

namespace Tortarix.UI.Core.Controls;

internal static class KnobRenderer
{
    /// <summary>
    /// Angles follow screen coordinates with y pointing down, so 135 lies bottom-left and a 270
    /// clockwise sweep ends at 45, bottom-right, leaving the gap at the bottom.
    /// </summary>
    private const double StartAngle = 135;   // degrees, bottom-left
    private const double SweepAngle = 270;   // degrees clockwise

    public static float ComputeDragValue(
        double dragStartY, double currentY, float dragStartValue,
        double sensitivity = 150, float min = 0f, float max = 1f)
    {
        // Moving up raises the value, and sensitivity is the pixel travel for a change of 1.
        // Starting at y 200 with 0.2 and moving to y 125 gives 75/150 = 0.5, so the result is 0.7.
        double delta = (dragStartY - currentY) / sensitivity;
        return Math.Clamp(dragStartValue + (float)delta, min, max);
    }

    public static void DrawArc(DrawingContext dc, double cx, double cy, double r,
        double startDeg, double sweepDeg, IPen pen)
    {
        // Sweeps under half a degree draw nothing.
        if (sweepDeg < 0.5) return;
        double startRad = startDeg * Math.PI / 180.0;
        double sweepRad = sweepDeg * Math.PI / 180.0;
        Point start = new(cx + r * Math.Cos(startRad), cy + r * Math.Sin(startRad));
        Point end   = new(cx + r * Math.Cos(startRad + sweepRad), cy + r * Math.Sin(startRad + sweepRad));
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(start, false);
            // Endpoints and radius alone leave two possible arcs, so the large-arc flag picks the
            // long way round for sweeps over 180 degrees.
            ctx.ArcTo(end, new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise);
        }
        dc.DrawGeometry(null, pen, geo);
    }

    public static void DrawKnob(
        DrawingContext dc, double x, double y, float value, string label, double radius,
        double penWidth = 4, double labelFontSize = 13, double labelGap = 2,
        string? valuePenColor = null, string? valueText = null)
    {
        double cx = x + radius;
        double cy = y + radius;
        var bgPen   = KiwiStyle.MakePen(KiwiPalette.Active.Border, penWidth);
        var valuePen = KiwiStyle.MakePen(valuePenColor ?? KiwiPalette.Active.Accent, penWidth);

        // Inset by 2 so that, with the default 4-wide pen, the stroke stays inside the 2r square
        // at (x, y).
        DrawArc(dc, cx, cy, radius - 2, StartAngle, SweepAngle, bgPen);
        if (value > 0.001f)
            DrawArc(dc, cx, cy, radius - 2, StartAngle, SweepAngle * value, valuePen);

        var valBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary);
        // The default text is the value as a truncated percentage, so 0.756 shows 75; text longer
        // than six characters drops to an 11-point font.
        string displayText = valueText ?? $"{(int)(value * 100)}";
        double valueFontSize = displayText.Length > 6 ? 11.0 : 13.0;
        var valueFt = new FormattedText(displayText,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            KiwiStyle.NormalTypeface, valueFontSize, valBrush);
        dc.DrawText(valueFt, new Point(cx - valueFt.Width / 2, cy - valueFt.Height / 2));

        var lblBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var lblFt = new FormattedText(label,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            KiwiStyle.NormalTypeface, labelFontSize, lblBrush);
        dc.DrawText(lblFt, new Point(cx - lblFt.Width / 2, y + radius * 2 + labelGap));
    }
}
