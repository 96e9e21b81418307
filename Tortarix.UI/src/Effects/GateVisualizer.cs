using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// Activity strip for the Chop gate: a row of pulses whose count tracks Rate (more = faster) and whose
/// cool level tracks Depth, drawn as dim cells under a square-wave outline (on-level = full height,
/// cool-level = 1 – depth).
/// </summary>
internal sealed class GateVisualizer : EffectHeroControl
{
    private const int RateMacroIndex = 0;
    private const int DepthMacroIndex = 1;

    private const double ViewWidth = 560, ViewHeight = 140;
    private const double Pad = 16;
    private const double TopArea = 26, BottomArea = 20;
    /// <summary>
    /// Rate maps onto a pulse count from 2 to 16. The minimum of 2 keeps slot width finite and
    /// never divides by zero.
    /// </summary>
    private const int MinPulses = 2, MaxPulses = 16;

    public GateVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        RedrawWhenMacrosChange(RateMacroIndex, DepthMacroIndex);
    }

    // Rate (X) and Depth (Y) are the pad; no faders needed.
    public override IReadOnlyList<int> OwnedMacros => [RateMacroIndex, DepthMacroIndex];

    // Plot geometry inside the panel padding.
    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotTop => TopArea;
    private double PlotBottom => ViewHeight - BottomArea;
    private double PlotWidth => PlotRight - PlotLeft;
    private double PlotHeight => PlotBottom - PlotTop;
    private Rect DragPad => new(PlotLeft, PlotTop, PlotWidth, PlotHeight);

    private double Rate => Vm.GetMacro(RateMacroIndex);
    private double Depth => Vm.GetMacro(DepthMacroIndex);

    public override void Render(DrawingContext dc)
    {
        var gridBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var subBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var accentBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var coolBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 70);
        var background = KiwiStyle.MakeBrush("#0B1408");

        var board = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(background, KiwiStyle.MakePen(KiwiPalette.Active.Border), board, 6, 6);
        dc.DrawLine(new Pen(gridBrush, thickness: 1), new Point(PlotLeft, PlotBottom), new Point(PlotRight, PlotBottom));

        double rate = Rate;
        double depth = Depth;
        // Rounded to a whole number of pulses. For example, a rate of 0.5 gives 2 + 7 = 9 pulses.
        int pulses = MinPulses + (int)Math.Round(rate * (MaxPulses - MinPulses));
        // The off portion of each pulse sits at 1 − depth. At depth 1 it drops to zero and the
        // remainder cell is skipped.
        double cool = 1.0 - depth;
        double slot = PlotWidth / pulses;
        // Each pulse is on for half of its slot.
        double onWidth = slot * 0.5;
        double topY = PlotBottom - PlotHeight;                // gain = 1 (full height)
        double coolTopY = PlotBottom - (cool * PlotHeight);   // cool-level height

        // Dim cells for each pulse: the full-height on window, then the cool-level remainder.
        for (int i = 0; i < pulses; i++)
        {
            double x0 = PlotLeft + (i * slot);
            dc.DrawRectangle(coolBrush, null, new Rect(x0, topY, onWidth, PlotBottom - topY));
            if (cool > 0.001)
                dc.DrawRectangle(coolBrush, null, new Rect(x0 + onWidth, coolTopY, slot - onWidth, PlotBottom - coolTopY));
        }

        // Outline of the square-wave: lit bars with the cool tops.
        var waveGeom = new StreamGeometry();
        using (var ctx = waveGeom.Open())
        {
            // Each pulse ends back at topY, so the next pulse's first LineTo is a zero-length
            // segment and the outline stays continuous.
            ctx.BeginFigure(new Point(PlotLeft, topY), isFilled: false);
            for (int i = 0; i < pulses; i++)
            {
                double x0 = PlotLeft + (i * slot);
                ctx.LineTo(new Point(x0, topY));
                ctx.LineTo(new Point(x0 + onWidth, topY));
                ctx.LineTo(new Point(x0 + onWidth, coolTopY));
                ctx.LineTo(new Point(x0 + slot, coolTopY));
                ctx.LineTo(new Point(x0 + slot, topY));
            }
            ctx.EndFigure(isClosed: false);
        }
        dc.DrawGeometry(null, new Pen(accentBrush, 2), waveGeom);

        // Handle at the pad point (X = Rate, Y = Depth) with guides.
        double handleX = PlotLeft + (rate * PlotWidth);
        // Depth increases downward, matching the cool level, which drops lower as depth rises.
        double handleY = PlotTop + (depth * PlotHeight);
        var faint = new Pen(subBrush, thickness: 1, dashStyle: new DashStyle(new[] { 2.0, 3.0 }, 0));
        dc.DrawLine(faint, new Point(handleX, PlotTop), new Point(handleX, PlotBottom));
        dc.DrawLine(faint, new Point(PlotLeft, handleY), new Point(PlotRight, handleY));
        dc.DrawEllipse(accentBrush, new Pen(KiwiStyle.MakeBrush(KiwiPalette.Active.Bg), 1.5), new Point(handleX, handleY), 6, 6);

        DrawLabels(dc, subBrush, rate, depth);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub, double rate, double depth)
    {
        var header = KiwiStyle.SectionHeaderText("Chop", sub);
        dc.DrawText(header, new Point(PlotLeft, (TopArea - header.Height) / 2));

        string ratePct = $"{rate * 100:0} %", depthPct = $"{depth * 100:0} %";
        var summary = KiwiStyle.FormatText($"Rate {ratePct}  ·  Depth {depthPct}", 13, KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
        dc.DrawText(summary, new Point(PlotRight - summary.Width, (TopArea - summary.Height) / 2));

        var outLabel = KiwiStyle.FormatText("slow", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(outLabel, new Point(PlotLeft, PlotBottom + 4));
        var inLabel = KiwiStyle.FormatText("fast", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(inLabel, new Point(PlotRight - inLabel.Width, PlotBottom + 4));
    }

    // Rate on X (pulse count), Depth on Y (cool-level depth).
    protected override bool BeginDrag(Point pos) => HitsPad(pos, DragPad, 6);

    /// <summary>
    /// The base class helper maps the pad X and Y onto the two macros. Its axis direction has to
    /// match the handle placement above.
    /// </summary>
    protected override void DragTo(Point pos) => SetPadMacros(pos, DragPad, RateMacroIndex, DepthMacroIndex);
}
