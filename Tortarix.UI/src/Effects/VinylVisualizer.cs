/*
 * Draws the Vinyl Noise card from two macros and lets a two-dimensional drag on the plot set both
 * of them. Two tables of needles are generated once from seeded Random instances and are shared by
 * every instance of the control. Every render therefore places needles and pops in the same spots,
 * and only their lengths and the pop count change. Render scales the hiss needles by the Hiss
 * macro, draws the leading part of the pop table sized by Crackle, then marks the current point
 * with X for Crackle and Y for Hiss. Dragging passes the pointer and the plot rectangle to
 * base-class helpers that hit-test it and write both macros.
 */
using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

// Visuals for Vinyl Noise: a center axis with the hiss drawn as a field of
// needles whose length follows Hiss, and crackle drawn as taller pops whose count
// follows Crackle. Deterministic (fixed seeds). A dashed locator and a handle mark the
// current (Crackle, Hiss) position on the pad.
internal sealed class VinylVisualizer : EffectHeroControl
{
    // The vinyl noise control's two dials.
    private const int CrackleMacroIndex = 0;
    private const int HissMacroIndex = 1;

    private const double ViewWidth = 560;
    private const double ViewHeight = 134;
    private const double Pad = 16;
    private const double TopArea = 26;
    private const double BottomArea = 18;

    // Hiss: fixed-seed needles spread across the plot.
    private const int HissNeedles = 130;

    // Crackle: up to 32 pops, shown in proportion to the Crackle amount.
    private const int MaxPops = 32;

    public VinylVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        RedrawWhenMacrosChange(CrackleMacroIndex, HissMacroIndex);
    }

    public override IReadOnlyList<int> OwnedMacros => [CrackleMacroIndex, HissMacroIndex];

    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotTop => TopArea;
    private double PlotBottom => ViewHeight - BottomArea;
    private double PlotWidth => PlotRight - PlotLeft;
    private double PlotHeight => PlotBottom - PlotTop;
    /// <summary>
    /// The plot area as a rectangle, used by both the hit test and the drag mapping so the two
    /// share the same bounds.
    /// </summary>
    private Rect DragPad => new Rect(PlotLeft, PlotTop, PlotWidth, PlotHeight);
    /// <summary>
    /// (26 + 116) / 2 = 71, the axis that every needle and pop is mirrored around.
    /// </summary>
    private double CenterY => (PlotTop + PlotBottom) / 2;
    private double Crackle => Vm.GetMacro(CrackleMacroIndex);
    private double HissAmount => Vm.GetMacro(HissMacroIndex);

    private static readonly Needle[] Hiss = BuildHiss();
    private static readonly Needle[] Pops = BuildPops();

    public override void Render(DrawingContext dc)
    {
        var border = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var sub = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var bar = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var dim = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary, 120);

        var rect = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(KiwiStyle.MakeBrush("#0B1408"), KiwiStyle.MakePen(KiwiPalette.Active.Border, 1), rect, 6, 6);

        var centerY = CenterY;
        dc.DrawLine(new Pen(border), new Point(PlotLeft, centerY), new Point(PlotRight, centerY));

        var hiss = HissAmount;
        var crackle = Crackle;
        // Half the plot height less 4 px: 90 / 2 - 4 = 41 px, the farthest any line reaches from
        // the axis.
        var halfScale = (PlotHeight / 2) - 4;

        // Hiss: needles around the axis.
        foreach (var needle in Hiss)
        {
            var x = PlotLeft + (needle.Fraction * PlotWidth);
            // Needle heights lie in 0.15–1.0, so at Hiss 1 they reach about 6 to 41 px each way;
            // at Hiss 0 every extent is zero.
            var extent = needle.Height * hiss * halfScale;
            dc.DrawLine(new Pen(dim), new Point(x, centerY - extent), new Point(x, centerY + extent));
        }

        // Crackle: tall events, thinning as the slider goes down.
        var popCount = (int)Math.Round(crackle * MaxPops);
        // The Length check stops a Crackle above 1 from reading past the 32-entry table.
        for (var i = 0; i < popCount && i < Pops.Length; i++)
        {
            var pop = Pops[i];
            var x = PlotLeft + (pop.Fraction * PlotWidth);
            // Pop heights are floored at 45 % of halfScale, so each pop spans 18.45 to 41 px each
            // way and does not shrink with Hiss.
            var extent = (0.45 + (pop.Height * 0.55)) * halfScale;
            dc.DrawLine(new Pen(bar, 1.5), new Point(x, centerY - extent), new Point(x, centerY + extent));
        }

        // Current setting: dashed locator through the Crackle position.
        var curX = PlotLeft + (crackle * PlotWidth);
        // Hiss grows downward: 0 puts the handle at the top edge (26) and 1 at the bottom (116).
        var curY = PlotTop + (hiss * PlotHeight);
        var locator = new Pen(sub, 1, new DashStyle(new[] { 2d, 3d }, 0));
        dc.DrawLine(locator, new Point(curX, PlotTop), new Point(curX, PlotBottom));
        // Handle at the current (Crackle, Hiss) position.
        dc.DrawEllipse(bar, new Pen(KiwiStyle.MakeBrush(KiwiPalette.Active.Bg), 1.5), new Point(curX, curY), 6, 6);

        DrawLabels(dc, sub, crackle, hiss);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub, double crackle, double hiss)
    {
        var header = KiwiStyle.SectionHeaderText("Vinyl Noise", sub);
        dc.DrawText(header, new Point(PlotLeft, (TopArea - header.Height) / 2));

        // Shows the raw macro values as whole percentages, for example 0.456 becomes "46 %",
        // rather than using the macros' display formatting.
        var readout = KiwiStyle.FormatText($"Crackle {(crackle * 100):0} %  ·  Hiss {(hiss * 100):0} %",
            13, KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
        dc.DrawText(readout, new Point(PlotRight - readout.Width, (TopArea - readout.Height) / 2));

        var clean = KiwiStyle.FormatText("clean", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(clean, new Point(PlotLeft, PlotBottom + 3));
        var dusty = KiwiStyle.FormatText("dusty", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(dusty, new Point(PlotRight - dusty.Width, PlotBottom + 3));
    }

    private readonly record struct Needle(double Fraction, double Height);

    private static Needle[] BuildHiss()
    {
        var rng = new Random(2024);
        var needles = new Needle[HissNeedles];
        for (var i = 0; i < HissNeedles; i++)
        {
            // Fraction spans the full width, and height is kept between 0.15 and 1.0 so no needle
            // disappears while Hiss is above zero.
            needles[i] = new Needle(rng.NextDouble(), 0.15 + (rng.NextDouble() * 0.85));
        }
        return needles;
    }

    private static Needle[] BuildPops()
    {
        var rng = new Random(777);
        var pops = new Needle[MaxPops];
        for (var i = 0; i < MaxPops; i++)
        {
            // Both fields are uniform in [0, 1); Render remaps the pop height.
            pops[i] = new Needle(rng.NextDouble(), rng.NextDouble());
        }
        return pops;
    }

    protected override bool BeginDrag(Point pos)
    {
        // Hit-tests against the same rectangle the drag maps onto, passing 6 through to the base
        // helper.
        return HitsPad(pos, DragPad, 6);
    }

    protected override void DragTo(Point pos)
    {
        // Crackle is passed as the first macro and Hiss as the second, matching Render, which
        // draws the handle with Crackle on X and Hiss on Y.
        SetPadMacros(pos, DragPad, CrackleMacroIndex, HissMacroIndex);
    }
}
