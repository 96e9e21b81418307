/*
 * Draws the Stereo Widener card and turns horizontal drags into its Width value. Render reads the
 * Width macro on every pass and converts it into a pixel offset from the centre that is the same
 * on both sides. It then draws the axis, the tinted span, both channel markers and the labels in
 * that order, so later items paint over earlier ones. Dragging reverses the same mapping: the
 * pointer's distance from the centre, not which side it is on, sets Width. The new value is
 * written back through the view model and the base class is notified.
 */
using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

// Custom render for Stereo Widener. Two channel markers, L and R, sit on a
// dashed mono axis and spread symmetrically toward the edges as Width rises, with a
// tinted span between them.
internal sealed class StereoWidenerVisualizer : EffectHeroControl
{
    // The widener's single dial.
    private const int WidthMacroIndex = 0;

    private const double ViewWidth = 560;
    private const double ViewHeight = 118;
    private const double Pad = 16;
    private const double TopArea = 26;
    private const double BottomArea = 16;
    private const double EdgePad = 22;

    public StereoWidenerVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        // Hooks macro 0 into the base class's redraw-on-change registration so the markers follow
        // the Width value.
        RedrawWhenMacrosChange(WidthMacroIndex);
    }

    public override IReadOnlyList<int> OwnedMacros => [WidthMacroIndex];

    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double CenterX => (PlotLeft + PlotRight) / 2;
    /// <summary>
    /// Vertical middle of the area between the header band and the bottom margin: 26 + (118 - 26 -
    /// 16) / 2 = 64.
    /// </summary>
    private double MidY => TopArea + (ViewHeight - TopArea - BottomArea) / 2;
    /// <summary>
    /// Largest offset from the centre: 544 - 280 - 22 = 242 px, which keeps 22 px between a
    /// full-width marker and the plot edge.
    /// </summary>
    private double MaxSpread => PlotRight - CenterX - EdgePad;
    private double Width01 => Vm.GetMacro(WidthMacroIndex);

    public override void Render(DrawingContext dc)
    {
        var border = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var sub = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var accent = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var accentFill = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 55);

        var rect = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(KiwiStyle.MakeBrush("#0B1408"), KiwiStyle.MakePen(KiwiPalette.Active.Border, 1), rect, 6, 6);

        var midY = MidY;
        // At Width 0.5 the spread is 121 px, which puts L at x = 159 and R at x = 401.
        var spread = Width01 * MaxSpread;
        var leftX = CenterX - spread;
        var rightX = CenterX + spread;

        // Center axis (mono reference).
        dc.DrawLine(new Pen(border, 1, new DashStyle(new[] { 2d, 3d }, 0)), new Point(CenterX, TopArea), new Point(CenterX, 102));

        // The pair's spacing reads at a glance; the tinted span is skipped at zero.
        if (spread > 1)
        {
            // The pill is 26 px tall starting at midY - 13, so it is centred on the markers, and
            // the 13 px corner radius fully rounds its ends.
            dc.DrawRectangle(accentFill, null, new Rect(leftX, midY - 13, rightX - leftX, TopArea), 13, 13);
        }

        DrawChannel(dc, accent, sub, leftX, midY, "L");
        DrawChannel(dc, accent, sub, rightX, midY, "R");

        DrawLabels(dc, sub);
    }

    private static void DrawChannel(DrawingContext dc, IBrush accent, IBrush ring, double x, double y, string tag)
    {
        dc.DrawEllipse(accent, new Pen(ring, 1.5), new Point(x, y), 9, 9);
        var label = new FormattedText(tag, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, KiwiStyle.UITypeface, 11, KiwiStyle.MakeBrush(KiwiPalette.Active.Bg));
        // Centres the tag inside the 9 px circle using the measured text size; the tag is drawn in
        // the background colour so it reads against the accent fill.
        dc.DrawText(label, new Point(x - (label.Width / 2), y - (label.Height / 2)));
    }

    private void DrawLabels(DrawingContext dc, IBrush sub)
    {
        var header = KiwiStyle.SectionHeaderText("Stereo Width", sub);
        dc.DrawText(header, new Point(PlotLeft, (TopArea - header.Height) / 2));

        var widthDisplay = Vm.Macros[WidthMacroIndex];
        var left = KiwiStyle.FormatText($"Width  {widthDisplay.FormatDisplay(Vm.GetMacro(WidthMacroIndex))}",
            13, KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
        dc.DrawText(left, new Point(PlotRight - left.Width, (TopArea - left.Height) / 2));

        var mono = KiwiStyle.FormatText("Mono", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(mono, new Point(CenterX - mono.Width / 2, 103));

        var wide = KiwiStyle.FormatText("Wide", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(wide, new Point(PlotRight - wide.Width, 103));
    }

    protected override bool BeginDrag(Point pos)
    {
        // Only X is checked, with 6 px of slack beyond either plot edge; the pointer's Y is not
        // tested.
        return pos.X >= PlotLeft - 6 && pos.X <= PlotRight + 6;
    }

    protected override void DragTo(Point pos)
    {
        SetWidthFromX(pos.X);
    }

    private void SetWidthFromX(double x)
    {
        // Takes the absolute distance from the centre, so both halves map to the same Width: x =
        // 159 gives 121 / 242 = 0.5, and x = 16 gives 264 / 242 ≈ 1.09, which is clamped to 1.
        var width = Math.Clamp(Math.Abs(x - CenterX) / MaxSpread, 0, 1);
        Vm.SetMacro(WidthMacroIndex, (float)width);
        // Runs after SetMacro, so the new value is already stored in the view model when the base
        // class is notified.
        NotifyValueChanged();
    }
}
