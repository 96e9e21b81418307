/*
 * Draws the Tone card as a tilt line over a ±8 dB window and maps vertical drags back to the Tone
 * macro. The macro's display value in dB drives the picture: the left end of the line sits at
 * -Tone and the right end at +Tone, both placed by DbToY. SetToneFromY inverts DbToY to get a dB
 * value from the pointer's height. It then rescales that value into the macro's raw range, stores
 * it and notifies the base class.
 */
using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

// Custom render for Tone. A zero-centered dB plot: a tilt line running from
// -Tone at the left edge to +Tone at the right crosses 0 dB in the middle, and the
// wedge between it and the 0 dB line is filled.
internal sealed class ToneVisualizer : EffectHeroControl
{
    // The Tone tilt control's single dial.
    private const int ToneMacroIndex = 0;

    private const double ViewWidth = 560;
    private const double ViewHeight = 120;
    private const double Pad = 16;
    private const double TopArea = 26;
    private const double BottomArea = 18;
    // Display range for the dB plot, ±8 dB around 0 dB.
    private const double DbWindow = 8;

    public ToneVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        RedrawWhenMacrosChange(ToneMacroIndex);
    }

    public override IReadOnlyList<int> OwnedMacros => [ToneMacroIndex];

    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotTop => TopArea;
    private double PlotBottom => ViewHeight - BottomArea;
    private double PlotWidth => PlotRight - PlotLeft;
    private double PlotHeight => PlotBottom - PlotTop;
    /// <summary>
    /// Converted to display units so the plot works in dB rather than in the raw macro value.
    /// </summary>
    private double ToneDb => Vm.Macros[ToneMacroIndex].ToDisplay(Vm.GetMacro(ToneMacroIndex));

    public override void Render(DrawingContext dc)
    {
        var border = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var sub = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var curve = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var curveFill = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 50);

        var rect = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(KiwiStyle.MakeBrush("#0B1408"), KiwiStyle.MakePen(KiwiPalette.Active.Border, 1), rect, 6, 6);

        var zeroY = DbToY(0);
        dc.DrawLine(new Pen(border), new Point(PlotLeft, zeroY), new Point(PlotRight, zeroY));

        var t = ToneDb;
        // With Tone at 4 dB, leftY = DbToY(-4) = 83 and rightY = DbToY(4) = 45, so the line rises
        // to the right; a negative Tone tilts it the other way.
        var leftY = DbToY(-t);
        var rightY = DbToY(t);

        // Closed shape that runs from the 0 dB line at the left, along the tilt line, and back to
        // 0 dB at the right. Because the tilt crosses 0 dB mid-plot, the fill reads as two
        // opposing wedges.
        var fillGeometry = new StreamGeometry();
        using (var ctx = fillGeometry.Open())
        {
            ctx.BeginFigure(new Point(PlotLeft, zeroY), true);
            ctx.LineTo(new Point(PlotLeft, leftY));
            ctx.LineTo(new Point(PlotRight, rightY));
            ctx.LineTo(new Point(PlotRight, zeroY));
            ctx.EndFigure(true);
        }
        dc.DrawGeometry(curveFill, null, fillGeometry);
        dc.DrawLine(new Pen(curve, 2.5), new Point(PlotLeft, leftY), new Point(PlotRight, rightY));
        // The handle sits at the right end of the line, where +Tone is plotted.
        dc.DrawEllipse(curve, new Pen(sub, 1.5), new Point(PlotRight, rightY), 7, 7);

        DrawLabels(dc, sub, t);
    }

    private double DbToY(double db)
    {
        // Linear map that puts +8 dB at PlotTop (26), 0 dB at 64 and -8 dB at PlotBottom (102);
        // values beyond ±8 are not clamped and land outside the plot.
        return PlotTop + ((DbWindow - db) / (2 * DbWindow) * PlotHeight);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub, double toneDb)
    {
        var header = KiwiStyle.SectionHeaderText("Tone", sub);
        dc.DrawText(header, new Point(PlotLeft, (TopArea - header.Height) / 2));

        var right = KiwiStyle.FormatText($"Tone  {Vm.Macros[ToneMacroIndex].FormatDisplay(Vm.GetMacro(ToneMacroIndex))}",
            13, KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
        dc.DrawText(right, new Point(PlotRight - right.Width, (TopArea - right.Height) / 2));

        var darker = KiwiStyle.FormatText("Darker", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(darker, new Point(PlotLeft, PlotBottom + 3));
        var brighter = KiwiStyle.FormatText("Brighter", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(brighter, new Point(PlotRight - brighter.Width, PlotBottom + 3));
    }

    protected override bool BeginDrag(Point pos)
    {
        // Only Y is tested, with 10 px of slack above and below the plot; X is ignored.
        return pos.Y >= PlotTop - 10 && pos.Y <= PlotBottom + 10;
    }

    protected override void DragTo(Point pos)
    {
        SetToneFromY(pos.Y);
    }

    private void SetToneFromY(double y)
    {
        // Inverse of DbToY: y = 45 gives 8 - (19 / 76 × 16) = 4 dB.
        var dbAt = DbWindow - ((y - PlotTop) / PlotHeight * (2 * DbWindow));
        var macro = Vm.Macros[ToneMacroIndex];
        // Linear rescale from the macro's display range to its raw range. For example, with a
        // display range of -12 to +12 dB over raw 0 to 1, 4 dB gives 16 / 24 ≈ 0.667.
        var raw = macro.Min + (((float)dbAt - macro.DisplayMin) / (macro.DisplayMax - macro.DisplayMin)) * (macro.Max - macro.Min);
        // The result is clamped to 0–1, so dragging past the plot edges pins the value at 0 or 1.
        Vm.SetMacro(ToneMacroIndex, Math.Clamp(raw, 0, 1));
        NotifyValueChanged();
    }
}
