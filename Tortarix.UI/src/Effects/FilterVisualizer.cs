using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// Frequency-response view for the Filter effect: a magnitude curve over a log-frequency axis,
/// with a draggable pad — X is the cutoff, Y is the resonance peak. The curve is a per-mode
/// baseline (low-pass, high-pass, band-pass) plus a Gaussian resonance bump at the cutoff.
/// </summary>
internal sealed class FilterVisualizer : EffectHeroControl
{
    private const int CutoffMacroIndex = 0;
    private const int ResonanceMacroIndex = 1;
    private const int ModeMacroIndex = 3;

    private const double ViewWidth = 560, ViewHeight = 150;
    private const double Pad = 16;
    private const double TopArea = 26, BottomArea = 20;
    /// <summary>
    /// The asymmetric range leaves room above 0 dB for the resonance peak (up to 15 dB) and room
    /// below for rolloff.
    /// </summary>
    private const double DbTop = 18, DbBottom = -42;
    /// <summary>
    /// Baseline attenuation is 14 dB per octave past the cutoff. At −42 dB the curve bottoms out
    /// three octaves away.
    /// </summary>
    private const double RollPerOct = 14;
    private const double MaxResPeakDb = 15;

    public FilterVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        RedrawWhenMacrosChange(CutoffMacroIndex, ResonanceMacroIndex, ModeMacroIndex);
    }

    // Cutoff (X) and Resonance (Y) are the pad; the mode toggle stays as a fader.
    public override IReadOnlyList<int> OwnedMacros => [CutoffMacroIndex, ResonanceMacroIndex];

    // Plot geometry (a log-frequency axis for X, linear dB for Y).
    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotTop => TopArea;
    private double PlotBottom => ViewHeight - BottomArea;
    private double PlotWidth => PlotRight - PlotLeft;
    private double PlotHeight => PlotBottom - PlotTop;
    private Rect DragPad => new(PlotLeft, PlotTop, PlotWidth, PlotHeight);

    /// <summary>
    /// The stored 0…1 value is rounded to the nearest toggle slot. For example, with 3 labels, 0.6
    /// × 2 rounds to 1. With no labels the index is always 0.
    /// </summary>
    private int ModeIndex => Math.Clamp((int)Math.Round(Vm.GetMacro(ModeMacroIndex) * ((Vm.Macros[ModeMacroIndex].ToggleLabels?.Length ?? 1) - 1)), 0, (Vm.Macros[ModeMacroIndex].ToggleLabels?.Length ?? 1) - 1);
    private double CutoffHz => Vm.Macros[CutoffMacroIndex].ToDisplay(Vm.GetMacro(CutoffMacroIndex));
    /// <summary>
    /// Resonance is read raw, not through ToDisplay, because both the peak height and the percent
    /// label assume a 0…1 value.
    /// </summary>
    private double Resonance => Vm.GetMacro(ResonanceMacroIndex); // 0…1

    public override void Render(DrawingContext dc)
    {
        var gridBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var subBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var accentBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var fillBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 55);
        var background = KiwiStyle.MakeBrush("#0B1408");

        // Plot background.
        var pad = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(background, KiwiStyle.MakePen(KiwiPalette.Active.Border), pad, 6, 6);

        // Horizontal grid at 0 dB (the passband reference).
        double zeroY = DbToY(0);
        dc.DrawLine(new Pen(gridBrush, thickness: 1), new Point(PlotLeft, zeroY), new Point(PlotRight, zeroY));

        double cutoffHz = CutoffHz;
        double res = Resonance;
        int mode = ModeIndex;

        // Sample the curve across the log-frequency axis.
        const int segments = 140;
        var points = new Point[segments];
        for (int i = 0; i < segments; i++)
        {
            double x = PlotLeft + (PlotWidth * i / (segments - 1));
            double f = XToFreq(x);
            points[i] = new Point(x, DbToY(MagDb(f, cutoffHz, res, mode)));
        }

        // Fill the area under the curve down to the bottom edge.
        var fillGeom = new StreamGeometry();
        using (var ctx = fillGeom.Open())
        {
            // Unlike the EQ view, the fill is anchored to the plot bottom, because this curve is
            // mostly attenuation below 0 dB.
            ctx.BeginFigure(new Point(PlotLeft, PlotBottom), isFilled: true);
            foreach (var p in points) ctx.LineTo(p);
            ctx.LineTo(new Point(PlotRight, PlotBottom));
            ctx.EndFigure(isClosed: true);
        }
        dc.DrawGeometry(fillBrush, null, fillGeom);

        // Magnitude line.
        var lineGeom = new StreamGeometry();
        using (var ctx = lineGeom.Open())
        {
            ctx.BeginFigure(points[0], isFilled: false);
            for (int i = 1; i < points.Length; i++) ctx.LineTo(points[i]);
            ctx.EndFigure(isClosed: false);
        }
        dc.DrawGeometry(null, new Pen(accentBrush, 2), lineGeom);

        // Marker at the cutoff frequency, raised by the resonance.
        double markerX = FreqToX(cutoffHz);
        // The marker sits at the height of the bump alone (0 to 15 dB), not at the summed curve
        // value.
        double markerY = DbToY(res * MaxResPeakDb);
        var faint = new Pen(subBrush, thickness: 1, dashStyle: new DashStyle(new[] { 2.0, 3.0 }, 0));
        dc.DrawLine(faint, new Point(markerX, PlotTop), new Point(markerX, PlotBottom));
        dc.DrawEllipse(accentBrush, null, new Point(markerX, markerY), 6, 6);
        dc.DrawEllipse(null, new Pen(subBrush, 1.5), new Point(markerX, markerY), 7, 7);

        DrawLabels(dc, subBrush, cutoffHz, res, mode);
    }

    // Composite dB magnitude: a low-pass/high-pass/band-pass baseline plus a Gaussian
    // resonance bump at the cutoff, clamped to the plot range.
    private static double MagDb(double f, double cutoffHz, double res, int mode)
    {
        double slope = Math.Log2(f / cutoffHz);
        // Gaussian bump in octaves: this gives the full res × 15 dB at the cutoff and falls to 1/e
        // of that 0.6 octave away.
        double bump = res * MaxResPeakDb * Math.Exp(-(slope / 0.6) * (slope / 0.6));
        double baseDbLP = -RollPerOct * Math.Max(0, slope);
        double baseDbHP = -RollPerOct * Math.Max(0, -slope);
        // Band-pass slopes away on both sides at 0.8 of the rate, which is 11.2 dB per octave.
        double baseDbBP = -RollPerOct * 0.8 * Math.Abs(slope);
        // Mode 0 and any unknown mode index fall back to low-pass.
        double baseDb = mode switch { 1 => baseDbHP, 2 => baseDbBP, _ => baseDbLP };
        return Math.Clamp(baseDb + bump, DbBottom, DbTop);
    }

    private double DbToY(double db) => PlotTop + (((DbTop - db) / (DbTop - DbBottom)) * PlotHeight);
    private double FreqToX(double f) => PlotLeft + (((Math.Log(f) - LogFMin) / (LogFMax - LogFMin)) * PlotWidth);
    private double XToFreq(double x) => Math.Exp(LogFMin + (((x - PlotLeft) / PlotWidth) * (LogFMax - LogFMin)));

    private void DrawLabels(DrawingContext dc, IBrush sub, double cutoffHz, double res, int mode)
    {
        // The mode name is blank when the macro has no toggle labels.
        string modeName = Vm.Macros[ModeMacroIndex].ToggleLabels?[mode] ?? "";
        var header = KiwiStyle.SectionHeaderText($"Filter · {modeName}", sub);
        dc.DrawText(header, new Point(PlotLeft, (TopArea - header.Height) / 2));

        var macros = Vm.Macros[CutoffMacroIndex];
        string resPct = $"{res * 100:0} %";
        var summary = KiwiStyle.FormatText($"Cutoff {macros.FormatDisplay(Vm.GetMacro(CutoffMacroIndex))}  ·  Res {resPct}", 13, KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
        dc.DrawText(summary, new Point(PlotRight - summary.Width, (TopArea - summary.Height) / 2));

        var low = KiwiStyle.FormatText("Low", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(low, new Point(PlotLeft, PlotBottom + 4));
        var high = KiwiStyle.FormatText("High", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(high, new Point(PlotRight - high.Width, PlotBottom + 4));
    }

    // Cutoff on X (the log-frequency axis), Resonance on Y (the peak height in dB).
    protected override bool BeginDrag(Point pos) => HitsPad(pos, DragPad, 8);

    protected override void DragTo(Point pos) => SetFromPoint(pos);

    private void SetFromPoint(Point pos)
    {
        double x = Math.Clamp(pos.X, PlotLeft, PlotRight);
        double freq = XToFreq(x);                          // Hz
        var f = Vm.Macros[CutoffMacroIndex];
        // This is the same linear display-to-stored inverse as the EQ view, written inline.
        float stored = Math.Clamp(f.Min + (((float)freq - f.DisplayMin) / (f.DisplayMax - f.DisplayMin) * (f.Max - f.Min)), 0f, 1f);
        Vm.SetMacro(CutoffMacroIndex, stored);

        double db = DbTop - (((pos.Y - PlotTop) / PlotHeight) * (DbTop - DbBottom));   // dB
        // Only the part above 0 dB counts. Dragging at or below the 0 dB line sets the resonance
        // to 0, and dragging at the 15 dB line or higher sets it to 1.
        double res = Math.Clamp(db / MaxResPeakDb, 0d, 1d);                            // 0…1
        Vm.SetMacro(ResonanceMacroIndex, (float)res);
        NotifyValueChanged();
    }

    private static readonly double LogFMin = Math.Log(20), LogFMax = Math.Log(20000);
}
