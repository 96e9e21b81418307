/*
 * Draws a sine over 2.5 cycles and the same samples passed through tanh at a gain set by the Drive
 * macro, so the curve flattens into a squarer shape as Drive rises. Render reads Drive once per
 * call and builds both curves, the marker and the labels from that one value. A press counts as a
 * drag only inside the band around the plot. Each later pointer x is then mapped linearly back to
 * Drive, and the macro registration in the constructor triggers the repaint.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// Live sine-through-tanh curve for the Saturation widget: a clean sine, plus the tanh
/// drive-curve's own normalized output over the same samples (peak-normalized — this is a
/// shape readout, not level metering), over a center reference line.</summary>
internal sealed class SaturationVisualizer : EffectHeroControl
{
    private const int DriveMacroIndex = 0;

    private const double ViewWidth = 560, ViewHeight = 132;
    private const double Pad = 16;
    private const double TopArea = 26;   // "Saturation" header band.
    private const double BottomArea = 20; // Clean/Hot corner labels row.
    private const double Cycles = 2.5;

    public SaturationVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        RedrawWhenMacrosChange(new[] { DriveMacroIndex });
    }

    public override IReadOnlyList<int> OwnedMacros => new[] { DriveMacroIndex };

    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotTop => TopArea;
    private double PlotBottom => ViewHeight - BottomArea;
    private double PlotWidth => PlotRight - PlotLeft;
    private double Drive => Vm.GetMacro(DriveMacroIndex);

    public override void Render(DrawingContext dc)
    {
        var stroke = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var sub = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var accent = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var faint = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary, 90);

        // Dark backing frame.
        var bounds = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(KiwiStyle.MakeBrush("#0B1408"), KiwiStyle.MakePen(KiwiPalette.Active.Border, 1), bounds, 6, 6);

        // With these constants the midline sits at y 69 and each half of the curve has 39 px,
        // leaving a 4 px margin at the peaks.
        double midY = (PlotTop + PlotBottom) / 2;
        double halfH = (PlotBottom - PlotTop) / 2 - 4;

        // Center reference line.
        dc.DrawLine(new Pen(stroke, 1), new Point(PlotLeft, midY), new Point(PlotRight, midY));

        double drive = Drive;
        // Gain runs from 1 at drive 0 to 10 at drive 1; for example, drive 0.5 gives 5.5.
        double gain = 1 + drive * 9;
        // tanh(gain) is the output at the sine peak (s = 1), so dividing by it keeps the driven
        // curve's peak at full height. At gain 1 the raw peak of about 0.76 becomes 1.
        double norm = Math.Tanh(gain);
        const int samples = 180;
        var cleanPts = new Point[samples];
        var drivenPts = new Point[samples];
        for (int i = 0; i < samples; i++)
        {
            // Dividing by samples minus 1.0 puts the first point on PlotLeft and the last on
            // PlotRight, and the floating divisor avoids integer division.
            double x = PlotLeft + PlotWidth * i / (samples - 1.0);
            double s = Math.Sin(i / (samples - 1.0) * Cycles * 2 * Math.PI);
            cleanPts[i] = new Point(x, midY - s * halfH);
            double t = Math.Tanh(gain * s) / norm;
            drivenPts[i] = new Point(x, midY - t * halfH);
        }
        DrawPolyline(dc, cleanPts, new Pen(faint, 1.5));
        DrawPolyline(dc, drivenPts, new Pen(accent, 2.5));

        // Value line — at drive's own x.
        double dx = PlotLeft + drive * PlotWidth;
        // The marker x uses the same mapping that SetDriveFromX inverts, so during a drag the line
        // stays under the pointer.
        dc.DrawLine(KiwiStyle.MakePen(KiwiPalette.Active.Accent, 2), new Point(dx, PlotTop - 2), new Point(dx, PlotBottom + 2));

        // Value dot — below the plot at drive's own x.
        dc.DrawEllipse(accent, null, new Point(dx, PlotBottom + 2), 4, 4);

        DrawLabels(dc, sub, drive);
    }

    private static void DrawPolyline(DrawingContext dc, Point[] pts, IPen pen)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // Indexing pts[0] needs at least one point; Render always passes 180. The figure is
            // open and unfilled, so it is only stroked.
            ctx.BeginFigure(pts[0], false);
            for (int i = 1; i < pts.Length; i++)
                ctx.LineTo(pts[i], true);
            ctx.EndFigure(false);
        }
        dc.DrawGeometry(null, pen, geo);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub, double drive)
    {
        // Top header band — "Saturation" header + drive value.
        {
            var headerText = KiwiStyle.SectionHeaderText("Saturation", sub);
            dc.DrawText(headerText, new Point(PlotLeft, (TopArea - headerText.Height) / 2));

            var valText = KiwiStyle.FormatText($"Drive  {Vm.Macros[DriveMacroIndex].FormatDisplay((float)drive)}",
                13, KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
            dc.DrawText(valText, new Point(PlotRight - valText.Width, (TopArea - valText.Height) / 2));
        }

        // Bottom corner labels — "Clean" (clean end) / "Hot" (max drive end).
        {
            var cleanText = KiwiStyle.FormatText("Clean", 11, sub, KiwiStyle.NormalTypeface);
            dc.DrawText(cleanText, new Point(PlotLeft, PlotBottom + 4));

            var hotText = KiwiStyle.FormatText("Hot", 11, sub, KiwiStyle.NormalTypeface);
            dc.DrawText(hotText, new Point(PlotRight - hotText.Width, PlotBottom + 4));
        }
    }

    protected override bool BeginDrag(Point pos)
    {
        // The 6 px of slack lets a press just past either end start a drag, and the clamp in
        // SetDriveFromX absorbs the overshoot.
        if (pos.X < PlotLeft - 6 || pos.X > PlotRight + 6) return false;
        // pos.Y — vertical band around the plot + just below it (the value dot lives there).
        if (pos.Y < PlotTop - 6 || pos.Y > PlotBottom + 8) return false;
        // Accepting the press changes nothing by itself; Drive moves only in DragTo.
        return true;
    }

    protected override void DragTo(Point pos) => SetDriveFromX(pos.X);

    private void SetDriveFromX(double x)
    {
        // PlotWidth is 528, so x = PlotLeft + 264 gives Drive 0.5, and any x outside the plot pins
        // Drive to 0 or 1.
        double f = Math.Clamp((x - PlotLeft) / PlotWidth, 0, 1);
        Vm.SetMacro(DriveMacroIndex, (float)f);
        NotifyValueChanged();
    }
}
