using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// Parametric EQ view: a response curve over a log-frequency / dB plot with three drag handles for
/// the Low shelf (tag “L”), bell (“M”), and High shelf (“H”). The curve sums a logistic low shelf,
/// a log2-Gaussian bell whose width follows Q, and a logistic high shelf. Grabbing a handle moves its
/// frequency (X) and its gain (Y); the frequencies and the bell's Q also stay available as faders.
/// </summary>
internal sealed class EqualizerVisualizer : EffectHeroControl
{
    // Equalize macro indices (7-slider layout).
    private const int LowGainIndex = 0, MidGainIndex = 1, HighGainIndex = 2, LowFreqIndex = 3, MidFreqIndex = 4, MidQIndex = 5, HighFreqIndex = 6;

    /// <summary>
    /// Fixed view size in pixels; the plot rectangle is derived from these, so the curve, the
    /// handles and the drag mapping all move together when they change.
    /// </summary>
    private const double ViewWidth = 560, ViewHeight = 168;
    private const double Pad = 16;
    private const double TopArea = 26, BottomArea = 20;
    /// <summary>
    /// The plot spans 30 dB, so with a plot height of 122 px each dB is about 4.07 px; gains
    /// outside ±15 dB are clamped in the curve.
    /// </summary>
    private const double DbTop = 15, DbBottom = -15;
    private const double HandleRadius = 7;

    // Log-frequency plot range (20 Hz to 20 kHz).
    private static readonly double LogFMin = Math.Log(20), LogFMax = Math.Log(20000);

    /// <summary>
    /// The values are 0, 1 and 2, which equal the gain macro indices, because NearestBand returns
    /// h.Index and SetBand switches on those same numbers.
    /// </summary>
    private int _dragBand = -1; // 0 = Low, 1 = Mid, 2 = High, or -1 when not dragging.

    public EqualizerVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        // Every macro the curve or a handle reads is listed here, so a change from a fader also
        // repaints the view.
        RedrawWhenMacrosChange(LowGainIndex, MidGainIndex, HighGainIndex, LowFreqIndex, MidFreqIndex, MidQIndex, HighFreqIndex);
    }

    // Drop the three gain faders (their info lives on the handles); the frequencies and Q stay as faders.
    public override IReadOnlyList<int> OwnedMacros => [LowGainIndex, MidGainIndex, HighGainIndex];

    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotTop => TopArea;
    private double PlotBottom => ViewHeight - BottomArea;
    private double PlotWidth => PlotRight - PlotLeft;
    private double PlotHeight => PlotBottom - PlotTop;

    public override void Render(DrawingContext dc)
    {
        var gridBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var subBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var accentBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var fillBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 50);
        var background = KiwiStyle.MakeBrush("#0B1408");

        var pad = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(background, KiwiStyle.MakePen(KiwiPalette.Active.Border), pad, 6, 6);

        // The 0 dB line also serves as the baseline for the fill, so boosts and cuts shade toward
        // it from either side.
        double zeroY = DbToY(0);
        dc.DrawLine(new Pen(gridBrush, thickness: 1), new Point(PlotLeft, zeroY), new Point(PlotRight, zeroY));

        // Response polyline across the log-frequency axis.
        const int segments = 160;
        var points = new Point[segments];
        for (int i = 0; i < segments; i++)
        {
            // Samples are spaced evenly in pixels, which makes them evenly spaced in log
            // frequency. The first sample lands on PlotLeft (20 Hz) and the last on PlotRight (20
            // kHz).
            double x = PlotLeft + (PlotWidth * i / (segments - 1));
            points[i] = new Point(x, DbToY(MagDb(XToFreq(x))));
        }

        var fillGeom = new StreamGeometry();
        using (var ctx = fillGeom.Open())
        {
            // The figure opens and closes on the zero line, so the filled area always lies between
            // the curve and 0 dB.
            ctx.BeginFigure(new Point(PlotLeft, zeroY), true);
            foreach (var p in points) ctx.LineTo(p);
            ctx.LineTo(new Point(PlotRight, zeroY));
            ctx.EndFigure(true);
        }
        dc.DrawGeometry(fillBrush, null, fillGeom);

        var lineGeom = new StreamGeometry();
        using (var ctx = lineGeom.Open())
        {
            ctx.BeginFigure(points[0], isFilled: false);
            for (int i = 1; i < points.Length; i++) ctx.LineTo(points[i]);
            ctx.EndFigure(isClosed: false);
        }
        dc.DrawGeometry(null, new Pen(accentBrush, 2), lineGeom);

        // Handles — one per band, positioned by its frequency (X) and gain (Y).
        DrawBand(dc, accentBrush, subBrush, LowFreqIndex, LowGainIndex, "L");
        DrawBand(dc, accentBrush, subBrush, MidFreqIndex, MidGainIndex, "M");
        DrawBand(dc, accentBrush, subBrush, HighFreqIndex, HighGainIndex, "H");

        DrawLabels(dc, subBrush);
    }

    // Composite dB magnitude at frequency f: LowShelf + HighShelf + Bell, clamped to the plot range.
    private double MagDb(double f)
    {
        double lowDb = GainDb(LowGainIndex);
        double midDb = GainDb(MidGainIndex);
        double highDb = GainDb(HighGainIndex);
        // Each band's distance in octaves from f. For example, f = 200 Hz against a 100 Hz shelf
        // gives 1.
        double slopeLow = Math.Log2(f / FreqHz(LowFreqIndex));
        double slopeHigh = Math.Log2(f / FreqHz(HighFreqIndex));
        double slopeBell = Math.Log2(f / FreqHz(MidFreqIndex));

        // Logistic shelf: this gives the full lowDb well below the corner, half of it at the
        // corner, and about 0.076 of it one octave above the corner (1/(1+e^2.5)).
        double lowShelf = lowDb / (1 + Math.Exp(2.5 * slopeLow));
        double highShelf = highDb / (1 + Math.Exp(-2.5 * slopeHigh));
        double q = Vm.Macros[MidQIndex].ToDisplay(Vm.GetMacro(MidQIndex));
        // Higher Q narrows the bell. For example, q = 1 gives a bandwidth of about 0.667 octave,
        // and at that distance the bell falls to 1/e of midDb.
        double bandwidth = 1.0 / (0.5 + q);
        double t = slopeBell / bandwidth;
        double bell = midDb * Math.Exp(-(t * t));
        // Clamping keeps the curve inside the plot, but stacked bands that run past ±15 dB are
        // drawn flat at the edge.
        return Math.Clamp(lowShelf + highShelf + bell, DbBottom, DbTop);
    }

    // Handle position: X at the band's frequency, Y at its gain.
    private void DrawBand(DrawingContext dc, IBrush accent, IBrush ring, int freqIdx, int gainIdx, string tag)
    {
        double cx = FreqToX(FreqHz(freqIdx));
        double cy = DbToY(GainDb(gainIdx));
        dc.DrawEllipse(accent, null, new Point(cx, cy), HandleRadius, HandleRadius);
        dc.DrawEllipse(null, new Pen(ring, 1.5), new Point(cx, cy), HandleRadius + 1, HandleRadius + 1);
        // The tag is drawn in the background colour so it reads as cut out of the filled handle.
        var label = KiwiStyle.FormatText(tag, 11, KiwiStyle.MakeBrush(KiwiPalette.Active.Bg), KiwiStyle.UITypeface);
        dc.DrawText(label, new Point(cx - (label.Width / 2), cy - (label.Height / 2)));
    }

    private void DrawLabels(DrawingContext dc, IBrush sub)
    {
        var header = KiwiStyle.SectionHeaderText("EQ", sub);
        dc.DrawText(header, new Point(PlotLeft, (TopArea - header.Height) / 2));

        var summary = KiwiStyle.FormatText(
            $"Low {GainStr(LowGainIndex)}  ·  Mid {GainStr(MidGainIndex)}  ·  High {GainStr(HighGainIndex)}",
            13, KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
        dc.DrawText(summary, new Point(PlotRight - summary.Width, (TopArea - summary.Height) / 2));

        var low = KiwiStyle.FormatText("Low", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(low, new Point(PlotLeft, PlotBottom + 4));
        var high = KiwiStyle.FormatText("High", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(high, new Point(PlotRight - high.Width, PlotBottom + 4));
    }

    // Display-value string for a gain-dB macro (e.g. "-3.0 dB").
    private string GainStr(int gainIdx) => Vm.Macros[gainIdx].FormatDisplay(Vm.GetMacro(gainIdx));

    private double GainDb(int gainIdx) => Vm.Macros[gainIdx].ToDisplay(Vm.GetMacro(gainIdx));
    private double FreqHz(int freqIdx) => Vm.Macros[freqIdx].ToDisplay(Vm.GetMacro(freqIdx));

    // Plot geometry (a log-frequency axis for X, linear dB for Y).
    private double DbToY(double db) => PlotTop + (((DbTop - db) / (DbTop - DbBottom)) * PlotHeight);
    private double FreqToX(double f) => PlotLeft + (((Math.Log(f) - LogFMin) / (LogFMax - LogFMin)) * PlotWidth);
    private double XToFreq(double x) => Math.Exp(LogFMin + (((x - PlotLeft) / PlotWidth) * (LogFMax - LogFMin)));

    protected override bool BeginDrag(Point pos)
    {
        // A press that misses every handle returns false, so the base class does not start a drag.
        _dragBand = NearestBand(pos);
        return _dragBand >= 0;
    }

    protected override void DragTo(Point pos) => SetBand(_dragBand, pos);

    protected override void EndDrag() => _dragBand = -1;

    // The band whose handle is within a small radius of the press point, or -1 if none.
    private int NearestBand(Point pos)
    {
        (int Index, Point P)[] handles =
        [
            (LowGainIndex, new Point(FreqToX(FreqHz(LowFreqIndex)), DbToY(GainDb(LowGainIndex)))),
            (MidGainIndex, new Point(FreqToX(FreqHz(MidFreqIndex)), DbToY(GainDb(MidGainIndex)))),
            (HighGainIndex, new Point(FreqToX(FreqHz(HighFreqIndex)), DbToY(GainDb(HighGainIndex)))),
        ];
        // The hit radius is larger than HandleRadius (7) so a handle is easy to grab. When the
        // radii overlap, the closest handle wins.
        const double radius = 15; // pixels
        int best = -1;
        double bestDist2 = double.MaxValue;
        foreach (var h in handles)
        {
            double dx = pos.X - h.P.X, dy = pos.Y - h.P.Y;
            double d2 = (dx * dx) + (dy * dy);
            if (d2 <= radius * radius && d2 < bestDist2)
            {
                bestDist2 = d2;
                best = h.Index;
            }
        }
        return best;
    }

    // Move a handle: X sets its frequency (log), Y sets its gain (dB).
    private void SetBand(int band, Point pos)
    {
        var (freqIdx, gainIdx) = band switch
        {
            0 => (LowFreqIndex, LowGainIndex),
            1 => (MidFreqIndex, MidGainIndex),
            _ => (HighFreqIndex, HighGainIndex),
        };

        // X is clamped to the plot so the frequency stays between 20 Hz and 20 kHz. Y is not
        // clamped, and ValueFromDisplay's 0…1 clamp bounds it instead.
        double x = Math.Clamp(pos.X, PlotLeft, PlotRight);
        double freq = XToFreq(x);
        Vm.SetMacro(freqIdx, ValueFromDisplay(freqIdx, (float)freq));

        // This is the inverse of DbToY. PlotTop maps to +15 dB and PlotBottom maps to −15 dB.
        double db = DbTop - (((pos.Y - PlotTop) / PlotHeight) * (DbTop - DbBottom));
        Vm.SetMacro(gainIdx, ValueFromDisplay(gainIdx, (float)db));
        NotifyValueChanged();
    }

    // Inverse of ToDisplay: map a display value back to the stored 0…1 within the macro's range.
    private float ValueFromDisplay(int macroIdx, float display)
    {
        var d = Vm.Macros[macroIdx];
        float t = (display - d.DisplayMin) / (d.DisplayMax - d.DisplayMin);
        // This assumes ToDisplay is linear between the stored Min/Max and the display range. A
        // zero-width display range divides by zero.
        return Math.Clamp(d.Min + (t * (d.Max - d.Min)), 0f, 1f);
    }
}
