/*
 * Draws the Volume card as a gain track filled up to a knob, with fixed dB ticks beneath it, and
 * maps horizontal drags to the Gain macro. The knob and the fill use the raw Gain value scaled
 * across the track width. Each tick is placed by normalising its dB value against the macro's
 * display range. Dragging clamps the pointer's position along the track to 0–1, stores it and
 * notifies the base class.
 */
using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

// Custom render for Volume: a horizontal gain track filled up to a draggable knob,
// with dB tick marks underneath.
internal sealed class VolumeVisualizer : EffectHeroControl
{
    // The Volume effect's single Gain macro.
    private const int GainMacroIndex = 0;
    private const double ViewWidth = 560;
    private const double ViewHeight = 104;
    private const double Pad = 24;
    private const double TopArea = 26;
    private const double TrackHeight = 12;
    // dB tick marks under the track.
    private static readonly double[] TickDb = { -18, -12, -6, 0, 6 };

    public VolumeVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        RedrawWhenMacrosChange(GainMacroIndex);
    }

    public override IReadOnlyList<int> OwnedMacros => [GainMacroIndex];

    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotWidth => PlotRight - PlotLeft;
    /// <summary>
    /// Track top at 44 px, below the 26 px header band; the track spans 44 to 56.
    /// </summary>
    private double TrackY => TopArea + 18;

    private double Gain => Vm.GetMacro(GainMacroIndex);

    public override void Render(DrawingContext dc)
    {
        var border = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var sub = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var curve = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);

        var rect = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(KiwiStyle.MakeBrush("#0B1408"), KiwiStyle.MakePen(KiwiPalette.Active.Border, 1), rect, 6, 6);

        var gain = Gain;
        // The track runs from 24 to 536 (512 px), so Gain 0.5 puts the knob at 280.
        var knobX = PlotLeft + (gain * PlotWidth);

        // Amount track: full track, filled to the knob.
        dc.DrawRectangle(border, null, new Rect(PlotLeft, TrackY, PlotWidth, TrackHeight), 4, 4);
        // At Gain 0 the fill has zero width.
        dc.DrawRectangle(curve, null, new Rect(PlotLeft, TrackY, knobX - PlotLeft, TrackHeight), 4, 4);

        var gainDisplay = Vm.Macros[GainMacroIndex];
        foreach (var tick in TickDb)
        {
            // Position within the display range: for a range of -24 to +12 dB, 0 dB sits at 24 /
            // 36 ≈ 0.667, about x = 365. Ticks outside the range are not clamped and land off the
            // track.
            var normalized = (tick - gainDisplay.DisplayMin) / (gainDisplay.DisplayMax - gainDisplay.DisplayMin);
            var tickX = PlotLeft + (normalized * PlotWidth);
            // Only 0 dB counts as the major tick; the tolerance avoids an exact floating-point
            // comparison.
            var major = Math.Abs(tick) < 0.01;
            dc.DrawLine(new Pen(major ? sub : border, major ? 1.5 : 1),
                new Point(tickX, TrackY - 5), new Point(tickX, TrackY + TrackHeight + 5));
            // Positive ticks get an explicit plus sign, so the labels read -18, -12, -6, 0, +6.
            var tickLabel = KiwiStyle.FormatText(tick > 0 ? $"+{tick:0}" : $"{tick:0}", 11, sub, KiwiStyle.MonoNormal);
            dc.DrawText(tickLabel, new Point(tickX - (tickLabel.Width / 2), TrackY + TrackHeight + 7));
        }

        // Knob on the track.
        dc.DrawEllipse(curve, new Pen(sub, 1.5), new Point(knobX, TrackY + (TrackHeight / 2)), 9, 9);

        DrawLabels(dc, sub);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub)
    {
        var header = KiwiStyle.SectionHeaderText("Volume", sub);
        dc.DrawText(header, new Point(PlotLeft, (TopArea - header.Height) / 2));

        var gain = Vm.Macros[GainMacroIndex];
        var readout = KiwiStyle.FormatText($"Gain  {gain.FormatDisplay(Vm.GetMacro(GainMacroIndex))}",
            13, KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
        dc.DrawText(readout, new Point(PlotRight - readout.Width, (TopArea - readout.Height) / 2));
    }

    protected override bool BeginDrag(Point pos)
    {
        // Only Y is tested: a press anywhere in the band from 14 px above to 14 px below the track
        // (30 to 70) starts a drag.
        return pos.Y >= TrackY - 14 && pos.Y <= TrackY + TrackHeight + 14;
    }

    protected override void DragTo(Point pos)
    {
        SetGainFromX(pos.X);
    }

    private void SetGainFromX(double x)
    {
        // Inverse of knobX: x = 280 gives (280 - 24) / 512 = 0.5, and positions past either end
        // clamp to 0 or 1.
        var gain = Math.Clamp((x - PlotLeft) / PlotWidth, 0, 1);
        Vm.SetMacro(GainMacroIndex, (float)gain);
        NotifyValueChanged();
    }
}
