using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Tortarix.Audio.Effects;
using Tortarix.Core.Effects;
using Tortarix.UI.Core.Theme;
using Track = Tortarix.Sequencer.Model.Track;

namespace Tortarix.UI.Effects;

/// <summary>
/// Compressor hero: ghosted input level bars with their compressed output overlaid, between
/// mirrored threshold lines. Drag horizontally to set the amount macro.
/// A slim meter beside the plot shows live gain reduction from the compressor's readback slot.
/// </summary>
internal sealed class CompressorVisualizer : EffectHeroControl
{
    private const int AmountMacroIndex = 0;

    /// The compressor's live gain readback slot.
    private const int GainReductionReadbackIndex = 13;

    private const double ViewWidth = 560;
    private const double ViewHeight = 140;
    private const double Pad = 16;
    private const double TopArea = 26;
    private const double BottomArea = 22;
    private const double MeterColumnWidth = 56;
    private const int BarCount = 30;

    /// Deterministic pseudo-random input envelope the bars sample across the width.
    private static readonly double[] InputLevels = BuildInputLevels();

    private readonly AudioEffectService _effectService;

    /// The track this effect instance sits on, so the live gain-reduction readback reads the
    /// right slot.
    private readonly Track _track;

    /// Ticks while the visualizer is attached, so the slim gain-reduction meter animates.
    /// null while detached.
    private DispatcherTimer? _timer;

    /// The smoothed gain reduction shown on the meter, 0 (no reduction) to 1 (fully ducked),
    /// eased toward the raw reduction each tick so the meter glides rather than jitters.
    private double _liveReduction;

    public CompressorVisualizer(EffectCardViewModel vm, AudioEffectService effectService, Track track)
        : base(vm, ViewWidth, ViewHeight)
    {
        _effectService = effectService;
        _track = track;
        RedrawWhenMacrosChange(AmountMacroIndex);
        AttachedToVisualTree += (_, _) => StartMeter();
        DetachedFromVisualTree += (_, _) => StopMeter();
    }

    public override IReadOnlyList<int> OwnedMacros => [AmountMacroIndex];

    private double Amount => Vm.GetMacro(AmountMacroIndex);

    private double PlotLeft => Pad;

    /// <summary>
    /// The plot stops short of the right edge to leave a column for the gain-reduction meter.
    /// </summary>
    private double PlotRight => ViewWidth - Pad - MeterColumnWidth;

    private double PlotTop => TopArea;

    private double PlotBottom => ViewHeight - BottomArea;

    public override void Render(DrawingContext dc)
    {
        var border = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var secondary = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var accent = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);

        // Solid dark card background.
        var cardFill = KiwiStyle.MakeBrush("#0B1408");
        var bounds = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(cardFill, KiwiStyle.MakePen(KiwiPalette.Active.Border), bounds, 6, 6);

        var plotWidth = PlotRight - PlotLeft;
        var midY = (PlotTop + PlotBottom) / 2;
        var halfExtent = (PlotBottom - PlotTop) / 2 - 4;

        // Faint centre line the mirrored bars grow from.
        var unity = new Pen(border, 1);
        dc.DrawLine(unity, new Point(PlotLeft, midY), new Point(PlotRight, midY));

        var amount = Amount;
        var threshold = Threshold(amount);

        // Draw each sample as an input ghost bar and the matching output bar on top; in
        // reduction the output is visibly shorter, which is the whole point of the plot.
        var slot = plotWidth / BarCount;
        var inputWidth = slot * 0.62;
        var outputWidth = slot * 0.42;

        var ghost = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary, 70);

        for (var i = 0; i < BarCount; i++)
        {
            var input = InputLevels[i];
            var output = Compress(input, amount);
            var centerX = PlotLeft + slot * i + slot / 2;

            var inputHeight = input * halfExtent;
            dc.DrawRectangle(ghost, null, new Rect(centerX - inputWidth / 2, midY - inputHeight, inputWidth, inputHeight * 2), 2, 2);

            var outputHeight = output * halfExtent;
            dc.DrawRectangle(accent, null, new Rect(centerX - outputWidth / 2, midY - outputHeight, outputWidth, outputHeight * 2), 2, 2);
        }

        // Dashed threshold lines mirrored above and below the centre line.
        var thresholdPen = new Pen(secondary, 1, new DashStyle(
            [3, 3], 0));
        var thresholdOffset = threshold * halfExtent;
        dc.DrawLine(thresholdPen, new Point(PlotLeft, midY - thresholdOffset), new Point(PlotRight, midY - thresholdOffset));
        dc.DrawLine(thresholdPen, new Point(PlotLeft, midY + thresholdOffset), new Point(PlotRight, midY + thresholdOffset));

        // Amount marker: a vertical accent line with a dot on the bottom axis.
        var markerX = PlotLeft + amount * plotWidth;
        var markerPen = KiwiStyle.MakePen(KiwiPalette.Active.Accent, 2);
        dc.DrawLine(markerPen, new Point(markerX, PlotTop - 2), new Point(markerX, PlotBottom + 2));
        dc.DrawEllipse(accent, null, new Point(markerX, PlotBottom + 2), 4, 4);

        DrawLabels(dc, secondary, amount);
        DrawGainReductionMeter(dc, border, accent, secondary);
    }

    /// Builds the fixed pseudo-random input envelope (30 deterministic samples) used by the
    /// compressor's bar plot.
    private static double[] BuildInputLevels()
    {
        // A fixed seed keeps the bar pattern identical across redraws and sessions, so only the
        // amount macro changes the picture.
        var random = new Random(1234);
        var levels = new double[BarCount];
        for (var i = 0; i < BarCount; i++)
        {
            var baseLevel = 0.25 + random.NextDouble() * 0.35;
            // About 30 % of samples get an extra transient of up to 0.4, so some bars cross the
            // threshold; the clamp keeps every level within 0.12..1.0.
            var transient = random.NextDouble() > 0.7 ? random.NextDouble() * 0.4 : 0;
            levels[i] = Math.Clamp(baseLevel + transient, 0.12, 1.0);
        }

        return levels;
    }

    /// <summary>
    /// Threshold falls from 0.85 of the half extent at amount 0 to 0.30 at amount 1; at amount 0.5
    /// it sits at 0.575.
    /// </summary>
    private static double Threshold(double amount) => 0.85 - amount * 0.55;

    /// <summary>
    /// Above the threshold the excess is divided by a ratio from 1.5:1 to 10:1, then makeup gain
    /// (up to 1.4x) is applied and the result clamped to 0..1. Example at amount 0.5: threshold
    /// 0.575, ratio 5.75, makeup 1.2, so input 0.9 gives (0.575 + 0.325 / 5.75) * 1.2 ≈ 0.758.
    /// </summary>
    private static double Compress(double a, double amount)
    {
        var threshold = Threshold(amount);
        var ratio = 1.5 + amount * 8.5;
        var makeup = 1 + amount * 0.4;

        var below = a <= threshold;
        var reduced = below ? a : threshold + (a - threshold) / ratio;
        // Makeup also lifts bars below the threshold, so at high amounts a quiet output bar can
        // stand taller than its input ghost.
        return Math.Clamp(reduced * makeup, 0.0, 1.0);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub, double amount)
    {
        var title = KiwiStyle.SectionHeaderText("Dynamics", sub);
        dc.DrawText(title, new Point(PlotLeft, (TopArea - title.Height) / 2));

        var macro = KiwiStyle.FormatText($"Amount  {Vm.Macros[AmountMacroIndex].FormatDisplay((float)amount)}", 13,
            KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
        dc.DrawText(macro, new Point(PlotRight - macro.Width, (TopArea - macro.Height) / 2));

        var quiet = KiwiStyle.FormatText("Gentle", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(quiet, new Point(PlotLeft, PlotBottom + 6));

        var loud = KiwiStyle.FormatText("Heavy", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(loud, new Point(PlotRight - loud.Width, PlotBottom + 6));
    }

    /// A slim vertical meter beside the plot showing live gain reduction: the bar fills
    /// downward from the top of the track in the accent colour, or the palette's Poor colour
    /// when the live reduction is heavy, with a "GR" label beneath it and the reduction in dB
    /// printed beside its top.
    private void DrawGainReductionMeter(DrawingContext dc, IBrush border, IBrush accent, IBrush sub)
    {
        // The meter sits inside the column reserved by MeterColumnWidth, 30 px in from the right
        // padding, so it never overlaps the plot.
        var meterLeft = ViewWidth - Pad - 30;
        var meterTop = PlotTop;
        var meterHeight = PlotBottom - PlotTop;
        dc.DrawRectangle(border, null, new Rect(meterLeft, meterTop, 10, meterHeight), 3, 3);

        var fill = _liveReduction * meterHeight;
        var fillBrush = _liveReduction > 0.66
            ? KiwiStyle.MakeBrush(KiwiPalette.Active.Poor)
            : accent;
        // Fills under half a pixel are skipped so a near-idle meter draws no sliver.
        if (fill > 0.5)
            dc.DrawRectangle(fillBrush, null, new Rect(meterLeft, meterTop, 10, fill), 3, 3);

        var label = KiwiStyle.SectionHeaderText("GR", sub);
        dc.DrawText(label, new Point(meterLeft + 5 - label.Width / 2, meterTop + meterHeight + 3));

        // Reduction maps to dB via 20·log10(1 − reduction); the floor of 0.0001 caps a full duck
        // at −80 dB instead of negative infinity. Example: reduction 0.5 reads −6.0.
        var dB = 20 * Math.Log10(Math.Max(1 - _liveReduction, 0.0001));
        var readout = KiwiStyle.FormatText($"{dB:0.0}", 11, sub, KiwiStyle.MonoNormal);
        dc.DrawText(readout, new Point(meterLeft + 10 + 4, meterTop - 1));
    }

    protected override bool BeginDrag(Point pos)
    {
        // A 6 px slop on each side lets a drag start slightly outside the plot, and the wider
        // bottom margin covers the marker dot below the axis.
        if (pos.X < PlotLeft - 6 || pos.X > PlotRight + 6)
            return false;

        return pos.Y >= PlotTop - 6 && pos.Y <= PlotBottom + 8;
    }

    protected override void DragTo(Point pos) => SetAmountFromX(pos.X);

    private void SetAmountFromX(double x)
    {
        var t = Math.Clamp((x - PlotLeft) / (PlotRight - PlotLeft), 0, 1);
        Vm.SetMacro(AmountMacroIndex, (float)t);
        NotifyValueChanged();
    }

    /// Ticks while attached: reads the compressor's gain readback, eases the live meter
    /// toward it (smooth, not jittery), and invalidates the visual. Detaching stops it.
    private void StartMeter()
    {
        // About 30 updates per second; a new timer is made on each attach, and StopMeter drops it
        // so a detached control stops invalidating.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) =>
        {
            var raw = 0d;
            // Without a native track id there is nothing to read, so the meter eases back toward
            // zero.
            if (_track.NativeTrackId > 0)
            {
                // The reduction is the complement of the readback, clamped to 0..1.
                var reductionDb = _effectService.GetParam(_track.NativeTrackId,
                    AudioEffectSlot.Compressor, GainReductionReadbackIndex);
                raw = Math.Clamp(1 - reductionDb, 0.0, 1.0);
            }

            // One-pole ease toward the raw reduction each tick.
            _liveReduction += (raw - _liveReduction) * 0.5;
            InvalidateVisual();
        };
        _timer.Start();
    }

    private void StopMeter()
    {
        _timer?.Stop();
        _timer = null;
        // Resetting the reduction means a reattached view starts from an empty meter rather than a
        // stale value.
        _liveReduction = 0;
    }
}
