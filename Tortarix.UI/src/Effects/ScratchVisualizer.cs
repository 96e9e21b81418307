/*
 * Draws a four-beat preview of a repeating gesture curve for an effect card, and lets a drag
 * across the plot set two of its macros. Render reads five macros from the view model and snaps
 * each to a step index. From those it derives stroke spacing, stroke length, stroke shape, height
 * and opacity, then traces each stroke as 48 line segments. Dragging maps the pointer's x and y to
 * the Depth and Blend macros, snapped to their step grids, and then signals a change. The
 * constructor's redraw registration makes any change to the five macros repaint the view.
 */
using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// Hero depicting the Nudge gesture pattern: strokes spaced by the
/// "every" macro, each sweeping forward then drawing back, sized by depth.
/// Drag sets Depth (x) and Blend (y). Gesture notch tables mirror
/// ScratchEffect.cs.
/// </summary>
internal sealed class ScratchVisualizer : EffectHeroControl
{
    /// <summary>
    /// Indices into the view model's macro list. All five are watched for redraws, and only Depth
    /// and Blend are written here.
    /// </summary>
    private const int SpeedMacroIndex = 0;
    private const int EveryMacroIndex = 1;
    private const int StyleMacroIndex = 2;
    private const int DepthMacroIndex = 3;
    private const int BlendMacroIndex = 4;

    // Mirrored from ScratchEffect.cs.
    private static readonly double[] EveryBeats = { 1, 2, 4 };
    /// <summary>
    /// Stroke length in beats for each Speed step. Render caps it at the current Every spacing, so
    /// one stroke never runs into the next.
    /// </summary>
    private static readonly double[] SpeedGestureBeats = { 1, 0.5, 0.25 };

    /// <summary>
    /// These step counts must match the DepthNames and BlendNames lengths, because the step index
    /// selects the readout name directly.
    /// </summary>
    private const int DepthSteps = 6;
    private const int BlendSteps = 4;

    private static readonly string[] DepthNames =
        { "Off", "Subtle", "Light", "Steady", "Heavy", "Wild" };
    private static readonly string[] BlendNames = { "Off", "Hint", "Half", "Full" };

    /// <summary>
    /// Layout in view units: the plot spans x 16..544 and y 26..116, so PlotHeight is 90 and
    /// CenterY is 71.
    /// </summary>
    private const double ViewWidth = 560;
    private const double ViewHeight = 134;
    private const double Pad = 16;
    private const double TopArea = 26;
    private const double BottomArea = 18;
    /// <summary>
    /// The plot always shows four beats, placed at x = PlotLeft + beat / 4 * PlotWidth.
    /// </summary>
    private const double WindowBeats = 4;

    public ScratchVisualizer(EffectCardViewModel vm)
        : base(vm, ViewWidth, ViewHeight)
    {
        RedrawWhenMacrosChange(SpeedMacroIndex, EveryMacroIndex, StyleMacroIndex,
            DepthMacroIndex, BlendMacroIndex);
    }

    /// <summary>
    /// Depth and Blend are the two macros this control's drag writes.
    /// </summary>
    public override System.Collections.Generic.IReadOnlyList<int> OwnedMacros =>
        [DepthMacroIndex, BlendMacroIndex];

    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotTop => TopArea;
    private double PlotBottom => ViewHeight - BottomArea;
    private double PlotWidth => PlotRight - PlotLeft;
    private double PlotHeight => PlotBottom - PlotTop;
    private Rect DragPad => new(PlotLeft, PlotTop, PlotWidth, PlotHeight);
    private double CenterY => (PlotTop + PlotBottom) / 2;

    /// <summary>
    /// Each index rounds the stored 0..1 macro onto its step grid. For example, Every at 0.5 with 3
    /// steps gives index 1, which is 2 beats.
    /// </summary>
    private int SpeedIdx => StepIndex(Vm.GetMacro(SpeedMacroIndex), SpeedGestureBeats.Length);
    private int EveryIdx => StepIndex(Vm.GetMacro(EveryMacroIndex), EveryBeats.Length);
    /// <summary>
    /// Style has four steps, one for each GestureShape case.
    /// </summary>
    private int StyleIdx => StepIndex(Vm.GetMacro(StyleMacroIndex), 4);
    private int DepthIdx => StepIndex(Vm.GetMacro(DepthMacroIndex), DepthSteps);
    private int BlendIdx => StepIndex(Vm.GetMacro(BlendMacroIndex), BlendSteps);

    public override void Render(DrawingContext dc)
    {
        var border = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var textSub = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var plotBg = KiwiStyle.MakeBrush("#0B1408");
        var viewRect = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(plotBg, KiwiStyle.MakePen(KiwiPalette.Active.Border, 1),
                         viewRect, 6, 6);

        // Center line — the record's rest position.
        dc.DrawLine(new Pen(border, 1), new Point(PlotLeft, CenterY),
                    new Point(PlotRight, CenterY));

        // Snapped fractions: Depth index 3 of 6 steps gives 0.6, and Blend index 2 of 4 steps
        // gives about 0.667.
        double depth = DepthIdx / (double)(DepthSteps - 1);
        double blend = BlendIdx / (double)(BlendSteps - 1);

        // Peak displacement scales with depth.
        double depthMaxAmp = depth * (PlotHeight / 2 - 4);
        // Dashed guides at beats 1, 2 and 3 split the window into quarters.
        for (int q = 1; q < 4; q++)
        {
            double gx = PlotLeft + q / 4.0 * PlotWidth;
            dc.DrawLine(new Pen(border, 1, new DashStyle(new[] { 2.0, 4.0 }, 0)),
                        new Point(gx, PlotTop), new Point(gx, PlotBottom));
        }

        double everyBeats = EveryBeats[EveryIdx];
        double gestureBeats = Math.Min(SpeedGestureBeats[SpeedIdx], everyBeats);
        // Opacity runs from 60 at Blend Off to 255 at Full, so strokes stay visible even with no
        // blend.
        byte alpha = (byte)Math.Clamp(60 + blend * 195, 0, 255);
        var pen = new Pen(KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, alpha), 2);
        // Strokes start at beat 0 and repeat every everyBeats: a spacing of 1 draws four strokes
        // and a spacing of 4 draws one. The 1e-6 margin stops rounding drift from adding a stroke
        // at beat 4.
        for (double start = 0; start < WindowBeats - 1e-6; start += everyBeats)
            DrawGesture(dc, pen, start, gestureBeats, depthMaxAmp);

        // Knobs: vertical line at displacement, solid dot at blend height.
        double hx = PlotLeft + depth * PlotWidth;
        // The marker sits at the snapped Depth and Blend values, so it jumps between grid
        // positions rather than following the pointer exactly.
        double hy = PlotTop + blend * PlotHeight;
        var accent = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var knobPen = new Pen(textSub, 1, new DashStyle(new[] { 2.0, 3.0 }, 0));
        dc.DrawLine(knobPen, new Point(hx, PlotTop), new Point(hx, PlotBottom));
        dc.DrawEllipse(accent,
                       new Pen(KiwiStyle.MakeBrush(KiwiPalette.Active.Bg), 1.5),
                       new Point(hx, hy), 6, 6);

        DrawLabels(dc, textSub);
    }

    private void DrawGesture(DrawingContext dc, Pen pen,
        double startBeat, double gestureBeats, double amp)
    {
        int style = StyleIdx;
        const int segs = 48;
        Point? prev = null;
        // Points from p = 0 to 1 in 48 steps give 48 segments. The first point only seeds prev, so
        // no line is drawn before it.
        for (int i = 0; i <= segs; i++)
        {
            double p = i / (double)segs;
            double beat = startBeat + p * gestureBeats;
            // Any part of a stroke past beat 4 is cut off.
            if (beat > WindowBeats) break;
            double x = PlotLeft + beat / WindowBeats * PlotWidth;
            // Screen y grows downward, so subtracting makes positive shape values rise above the
            // center line. At Depth Off, amp is 0 and the stroke lies flat on that line.
            double y = CenterY - GestureShape(style, p) * amp;
            var pt = new Point(x, y);
            if (prev is { } a) dc.DrawLine(pen, a, pt);
            prev = pt;
        }
    }

    /// <summary>Normalized position offset (0..1 sweep amplitude) at gesture
    /// progress p (0..1), before scaling by the depth amplitude.</summary>
    private static double GestureShape(int styleIdx, double p) => styleIdx switch
    {
        0 => Math.Sin(Math.PI * p),                  // Nudge
        1 => Math.Pow(Math.Sin(Math.PI * p), 0.6),   // Drag (eased)
        2 => Math.Abs(Math.Sin(3 * Math.PI * p)),    // Flutter (3 chops)
        3 => Math.Abs(Math.Sin(6 * Math.PI * p)),    // Skid (6 chops)
        _ => 0,
    };

    private void DrawLabels(DrawingContext dc, IBrush sub)
    {
        var label = KiwiStyle.SectionHeaderText("Scratch Pattern", sub);
        // The header is vertically centered in the 26-unit band above the plot.
        dc.DrawText(label, new Point(PlotLeft, (TopArea - label.Height) / 2));

        var readout = KiwiStyle.FormatText(
            $"Depth {DepthNames[DepthIdx]}  ·  Blend {BlendNames[BlendIdx]}",
            13, KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
            KiwiStyle.UITypeface);
        // The readout is right-aligned to the plot edge by subtracting its measured width.
        dc.DrawText(readout, new Point(PlotRight - readout.Width,
                                       (TopArea - readout.Height) / 2));

        var minTxt = KiwiStyle.FormatText("soft", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(minTxt, new Point(PlotLeft, PlotBottom + 3));
        var maxTxt = KiwiStyle.FormatText("wild", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(maxTxt, new Point(PlotRight - maxTxt.Width, PlotBottom + 3));
    }

    /// <summary>
    /// A drag starts only when HitsPad accepts the press against the plot rectangle with the value
    /// 6.
    /// </summary>
    protected override bool BeginDrag(Point pos) => HitsPad(pos, DragPad, 6);

    protected override void DragTo(Point pos) => SetFromPoint(pos);

    /// <summary>
    /// Horizontal position sets Depth and vertical position sets Blend. Blend is measured from the
    /// plot's top edge, so lower points give more blend, matching where Render draws the dot. Both
    /// are clamped, so dragging outside the plot pins them at their ends.
    /// </summary>
    private void SetFromPoint(Point pos)
    {
        double dx = Math.Clamp((pos.X - PlotLeft) / PlotWidth, 0, 1);
        double dy = Math.Clamp((pos.Y - PlotTop) / PlotHeight, 0, 1);
        Vm.SetMacro(DepthMacroIndex, StepValue(dx, DepthSteps));
        Vm.SetMacro(BlendMacroIndex, StepValue(dy, BlendSteps));
        // Raised once, after both macros are written.
        NotifyValueChanged();
    }

    /// <summary>
    /// Maps a 0..1 value to 0..count-1 using Math.Round's default to-even rounding, so 0.5 with 6
    /// steps gives 2.5, which rounds to 2. Counts of 0 or 1 return 0, and out-of-range values are
    /// clamped.
    /// </summary>
    private static int StepIndex(float value, int count)
    {
        if (count <= 1) return 0;
        return Math.Clamp((int)Math.Round(value * (count - 1)), 0, count - 1);
    }

    /// <summary>
    /// Inverse of StepIndex that stores only grid values. For example, 0.45 with 6 steps rounds
    /// 2.25 to index 2 and returns 0.4, which StepIndex maps back to index 2.
    /// </summary>
    private static float StepValue(double fraction, int count)
    {
        if (count <= 1) return 0f;
        int index = Math.Clamp((int)Math.Round(fraction * (count - 1)), 0, count - 1);
        return (float)index / (count - 1);
    }
}
