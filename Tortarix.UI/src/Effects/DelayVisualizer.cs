using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// Delay hero: a fixed dark pad spanning 0-1000 ms with echo taps along the baseline.
/// The head tap stands at the time macro; each repeat sits one spacing later at feedback^n height.
/// </summary>
internal sealed class DelayVisualizer : EffectHeroControl
{
    /// Macro indices for delay time and feedback, drag-editable on the pad.
    private const int TimeMacroIndex = 0;
    private const int FeedbackMacroIndex = 1;

    private const double ViewWidth = 560;
    private const double ViewHeight = 140;
    private const double Pad = 16;
    private const double TopArea = 26;
    private const double BottomArea = 18;

    /// Fixed horizontal time window the pad spans (ms).
    private const double WindowMs = 1000;

    /// Upper bound on drawn echo taps.
    private const int MaxTaps = 32;

    public DelayVisualizer(EffectCardViewModel vm)
        : base(vm, ViewWidth, ViewHeight)
    {
        RedrawWhenMacrosChange(TimeMacroIndex, FeedbackMacroIndex);
    }

    public override IReadOnlyList<int> OwnedMacros => [TimeMacroIndex, FeedbackMacroIndex];

    private double PlotLeft => Pad;

    private double PlotRight => ViewWidth - Pad;

    private double PlotTop => TopArea;

    private double PlotBottom => ViewHeight - BottomArea;

    private double PlotWidth => PlotRight - PlotLeft;

    private double PlotHeight => PlotBottom - PlotTop;

    /// The drag pad: the full plot area, so handles are grabbable anywhere in it.
    private Rect DragPad => new(PlotLeft, PlotTop, PlotWidth, PlotHeight);

    private double TimeMs => Vm.Macros[TimeMacroIndex].ToDisplay(Vm.GetMacro(TimeMacroIndex));

    private double Feedback => Vm.GetMacro(FeedbackMacroIndex);

    /// <summary>
    /// Pixel distance between taps: TimeMs as a fraction of the 1000 ms window times the plot
    /// width. With a plot width of 528, 250 ms gives 132 px, so at most four repeats fit.
    /// </summary>
    private double Spacing => TimeMs / WindowMs * PlotWidth;

    public override void Render(DrawingContext dc)
    {
        var border = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var secondary = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var accent = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var ghost = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary, 130);

        // Solid dark card background.
        var cardFill = KiwiStyle.MakeBrush("#0B1408");
        var bounds = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(cardFill, KiwiStyle.MakePen(KiwiPalette.Active.Border), bounds, 6, 6);

        var baseline = new Pen(border, 1);
        dc.DrawLine(baseline, new Point(PlotLeft, PlotBottom), new Point(PlotRight, PlotBottom));

        var spacing = Spacing;
        var feedback = Feedback;

        // The dry hit at time zero is always drawn at full height in the ghost colour and is not a
        // handle.
        DrawTap(dc, ghost, PlotLeft, 1.0, false, secondary);

        // A time of zero gives zero spacing, so MaxTaps is what bounds the loop when every tap
        // lands on the left edge.
        for (var k = 1; k <= MaxTaps; k++)
        {
            var tapX = PlotLeft + spacing * k;
            // The half-pixel tolerance keeps a tap that lands on the right edge through rounding.
            if (tapX > PlotRight + 0.5)
                break;

            // Repeat k stands at feedback^k; drawing stops below 2 % height, so feedback 0.5 shows
            // at most five repeats and feedback 0 shows none.
            var level = Math.Pow(feedback, k);
            if (level < 0.02)
                break;
            DrawTap(dc, accent, tapX, level, k == 1, secondary);
        }

        DrawLabels(dc, secondary, feedback);
    }

    /// <summary>
    /// Draws one echo tap: a vertical line (2.5px for the head, 2px for repeats) rising from
    /// the baseline to the level height, a filled endpoint dot, and a ring around the head dot.
    /// </summary>
    private void DrawTap(DrawingContext dc, IBrush brush, double x, double level, bool isHandle, IBrush ring)
    {
        var topY = PlotBottom - level * PlotHeight;
        var pen = new Pen(brush, isHandle ? 2.5 : 2);
        dc.DrawLine(pen, new Point(x, PlotBottom), new Point(x, topY));
        var radius = isHandle ? 6.0 : 4.0;
        dc.DrawEllipse(brush, null, new Point(x, topY), radius, radius);

        if (!isHandle)
            return;

        var ringPen = new Pen(ring, 1.5);
        dc.DrawEllipse(null, ringPen, new Point(x, topY), 7, 7);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub, double feedback)
    {
        var title = KiwiStyle.SectionHeaderText("Echoes", sub);
        dc.DrawText(title, new Point(PlotLeft, (TopArea - title.Height) / 2));

        var readout = Vm.Macros[TimeMacroIndex].FormatDisplay(Vm.GetMacro(TimeMacroIndex));
        var summary = KiwiStyle.FormatText($"Time {readout}  ·  Feedback {feedback * 100:0} %", 13,
            KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
        dc.DrawText(summary, new Point(PlotRight - summary.Width, (TopArea - summary.Height) / 2));

        var startLabel = KiwiStyle.FormatText("now", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(startLabel, new Point(PlotLeft, PlotBottom + 3));

        var endLabel = KiwiStyle.FormatText("later", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(endLabel, new Point(PlotRight - endLabel.Width, PlotBottom + 3));
    }

    protected override bool BeginDrag(Point pos) => HitsPad(pos, DragPad, 8);

    protected override void DragTo(Point pos) => SetFromPoint(pos);

    /// <summary>
    /// Sets time from the pad's x (0-1000 ms, clamped to the macro's own display range and
    /// mapped back to its normalized value) and feedback from its y (0-100%), keeping
    /// bottom-left = no delay/no feedback.
    /// </summary>
    private void SetFromPoint(Point pos)
    {
        var timeMacro = Vm.Macros[TimeMacroIndex];
        // The pad x maps linearly to 0..1000 ms and is then clamped to the macro's display range,
        // so the window can extend past what the macro allows.
        var clampedMs = Math.Clamp((Math.Clamp(pos.X, PlotLeft, PlotRight) - PlotLeft) / PlotWidth * WindowMs,
            timeMacro.DisplayMin, timeMacro.DisplayMax);
        // Inverse of the display mapping, assuming it is linear between DisplayMin..DisplayMax and
        // Min..Max.
        var normalized = timeMacro.Min + ((float)clampedMs - timeMacro.DisplayMin) /
            (timeMacro.DisplayMax - timeMacro.DisplayMin) * (timeMacro.Max - timeMacro.Min);
        Vm.SetMacro(TimeMacroIndex, Math.Clamp(normalized, 0f, 1f));

        // Pad top is 100 % feedback, pad bottom 0 %.
        var feedback = Math.Clamp((PlotBottom - pos.Y) / PlotHeight, 0, 1);
        Vm.SetMacro(FeedbackMacroIndex, (float)feedback);

        NotifyValueChanged();
    }
}
