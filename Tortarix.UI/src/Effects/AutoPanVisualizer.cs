/*
 * Three effect "hero" controls draw a picture of one effect's settings on a fixed 560-wide canvas:
 * auto-pan, bitcrusher and chorus. Each reads its macros from the view model on every Render and
 * rebuilds the sampled curves from scratch, so no drawing state is kept between frames. Each
 * constructor passes its macro indices to RedrawWhenMacrosChange. Pointer input runs the other
 * way. BeginDrag decides whether a press lands on the plot. DragTo converts the pointer position
 * into macro values: two axes through SetPadMacros for auto-pan, and X only for the other two.
 */
using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// Auto-pan hero. A sine wave sweeps across the panning field driven by rate, with the swing
/// amplitude scaled by depth. Drag anywhere to set rate (X) and depth (Y).
/// </summary>
internal sealed class AutoPanVisualizer : EffectHeroControl
{
    /// <summary>
    /// Index of the rate macro in the card's macro list. It is also listed in OwnedMacros and
    /// registered for redraws.
    /// </summary>
    private const int RateMacroIndex = 0;
    private const int DepthMacroIndex = 1;
    /// <summary>
    /// With these constants the plot spans x 16..544 (width 528) and y 26..124 (height 98), so
    /// CenterY is 75.
    /// </summary>
    private const double ViewWidth = 560;
    private const double ViewHeight = 140;
    private const double Pad = 16;
    private const double TopArea = 26;
    private const double BottomArea = 16;
    private const double MinCycles = 1.0;
    private const double MaxCycles = 6.0;

    public AutoPanVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        RedrawWhenMacrosChange(RateMacroIndex, DepthMacroIndex);
    }

    /// <summary>
    /// Reports the two macros this control drives: rate on the X axis and depth on the Y axis.
    /// </summary>
    public override IReadOnlyList<int> OwnedMacros => [RateMacroIndex, DepthMacroIndex];

    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotTop => TopArea;
    private double PlotBottom => ViewHeight - BottomArea;
    private double PlotWidth => PlotRight - PlotLeft;
    private double PlotHeight => PlotBottom - PlotTop;
    private double CenterY => (PlotTop + PlotBottom) / 2;

    /// <summary>
    /// The same rectangle is used both for hit-testing a press and for mapping a drag onto rate and
    /// depth.
    /// </summary>
    private Rect DragPad => new(PlotLeft, PlotTop, PlotWidth, PlotHeight);

    private double Rate => Vm.GetMacro(RateMacroIndex);
    private double Depth => Vm.GetMacro(DepthMacroIndex);

    public override void Render(DrawingContext dc)
    {
        IBrush border = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        IBrush sub = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        IBrush fg = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        IBrush bg = KiwiStyle.MakeBrush("#0B1408");

        var view = new Rect(0, 0, ViewWidth, ViewHeight);
        // Fills the whole view with the dark background and a 1-pixel border, using 6-pixel corner
        // radii.
        dc.DrawRectangle(bg, KiwiStyle.MakePen(KiwiPalette.Active.Border, 1), view, 6, 6);

        // Center line (the "no bias" reference).
        var centerPen = new Pen(sub, 1);
        dc.DrawLine(centerPen, new Point(PlotLeft, CenterY), new Point(PlotRight, CenterY));

        // Soft top + bottom boundaries.
        var framingPen = new Pen(border, 1, new DashStyle([2, 3], 0));
        dc.DrawLine(framingPen, new Point(PlotLeft, PlotTop), new Point(PlotRight, PlotTop));
        dc.DrawLine(framingPen, new Point(PlotLeft, PlotBottom), new Point(PlotRight, PlotBottom));

        // Sweep: 1 cycle at minimum, up to MaxCycles at full rate.
        double r = Rate;
        double d = Depth;
        // Rate maps linearly onto the number of cycles drawn. For example, r=0 gives 1 cycle,
        // r=0.5 gives 3.5 and r=1 gives 6.
        double cyclesNow = MinCycles + r * (MaxCycles - MinCycles);
        // Half the plot height, 49 here, so a depth of 1 swings the wave exactly from the top line
        // to the bottom line.
        double centerHalf = (PlotBottom - PlotTop) / 2;

        const int n = 200;
        var pts = new Point[n];
        for (int i = 0; i < n; i++)
        {
            // Dividing by n-1 makes frac run from 0 to 1 inclusive, so the last of the 200 points
            // lands exactly on PlotRight.
            double frac = i / (double)(n - 1);
            double x = PlotLeft + PlotWidth * frac;
            // Depth scales the sine's amplitude, so d=0 collapses the curve onto the center line.
            // Because screen Y grows downward, a positive sine swings toward the bottom line,
            // which is labelled "Right".
            double eased = d * Math.Sin(frac * cyclesNow * 2 * Math.PI);
            double y = CenterY + eased * centerHalf;
            pts[i] = new Point(x, y);
        }

        var geom = new StreamGeometry();
        using (StreamGeometryContext ctx = geom.Open())
        {
            // The figure is started unfilled and closed open, so the curve is only stroked and is
            // never joined back to its first point.
            ctx.BeginFigure(pts[0], false);
            for (int i = 1; i < pts.Length; i++) ctx.LineTo(pts[i]);
            ctx.EndFigure(false);
        }

        dc.DrawGeometry(null, new Pen(fg, 2.5), geom);

        // Live "head" indicator at x = rate's horizontal position (always, for grab affordance).
        double headX = PlotLeft + r * PlotWidth;
        // The head's Y position maps depth top to bottom instead of mirroring the wave. For
        // example, r=0.5 and d=0.5 put the dot at (280, 75), and d=1 puts it on the bottom line.
        double headY = PlotTop + d * PlotHeight;
        var headPen = new Pen(sub, 1, new DashStyle([2, 3], 0));
        dc.DrawLine(headPen, new Point(headX, PlotTop), new Point(headX, PlotBottom));
        dc.DrawEllipse(fg, new Pen(KiwiStyle.MakeBrush(KiwiPalette.Active.Bg), 1.5), new Point(headX, headY), 6, 6);

        DrawLabels(dc, sub, r, d);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub, double rate, double depth)
    {
        FormattedText title = KiwiStyle.SectionHeaderText("Auto-Pan", sub);
        // The title is centred vertically in the 26-pixel strip above the plot. The readout below
        // gets the same treatment but is right-aligned against PlotRight.
        dc.DrawText(title, new Point(PlotLeft, (TopArea - title.Height) / 2));

        FormattedText readout = KiwiStyle.FormatText(
            $"Rate {rate * 100:0} %  ·  Depth {depth * 100:0} %",
            13,
            KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
            KiwiStyle.UITypeface);
        dc.DrawText(readout, new Point(PlotRight - readout.Width, (TopArea - readout.Height) / 2));

        FormattedText left = KiwiStyle.FormatText("Left", 11, sub, KiwiStyle.NormalTypeface);
        // "Left" sits against the top dashed line and "Right" against the bottom one, matching the
        // direction of the wave's swing.
        dc.DrawText(left, new Point(PlotLeft, PlotTop - 1));
        FormattedText right = KiwiStyle.FormatText("Right", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(right, new Point(PlotLeft, PlotBottom - right.Height + 1));
    }

    /// <summary>
    /// A press counts as a drag start when it falls inside DragPad, allowing a 6-pixel tolerance.
    /// </summary>
    protected override bool BeginDrag(Point pos) => HitsPad(pos, DragPad, 6);
    /// <summary>
    /// The pad mapping feeds the pointer's X into rate and its Y into depth.
    /// </summary>
    protected override void DragTo(Point pos) => SetPadMacros(pos, DragPad, RateMacroIndex, DepthMacroIndex);
}

/// <summary>
/// Bitcrusher hero. A faded clean wave sits behind a staircase that quantizes it; the number of
/// levels tracks the crush macro. Drag horizontally to set crush (0 = clean → 1 = fully crushed).
///
/// Two render-side choices diverge from the DSP for legibility:
///   - <c>Cycles</c> shows the wave as 2 visible cycles across the width.
///   - The staircase runs from 16 levels when clean down to 2 levels at full crush, with the
///     hold period widening as crush rises.
/// </summary>
internal sealed class BitcrusherVisualizer : EffectHeroControl
{
    private const int CrushMacroIndex = 0;
    private const double ViewWidth = 560;
    private const double ViewHeight = 132;
    private const double Pad = 16;
    private const double TopArea = 26;
    private const double BottomArea = 20;
    /// <summary>
    /// The clean wave and the staircase both sample this fixed cycle count, so crush only changes
    /// the quantisation and never the shape underneath.
    /// </summary>
    private const double Cycles = 2.0;

    public BitcrusherVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        RedrawWhenMacrosChange(CrushMacroIndex);
    }

    public override IReadOnlyList<int> OwnedMacros => [CrushMacroIndex];

    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotTop => TopArea;
    private double PlotBottom => ViewHeight - BottomArea;
    private double PlotWidth => PlotRight - PlotLeft;

    private double Crush => Vm.GetMacro(CrushMacroIndex);

    public override void Render(DrawingContext dc)
    {
        IBrush border = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        IBrush sub = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        IBrush fg = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        IBrush faintFg = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary, 90);
        IBrush bg = KiwiStyle.MakeBrush("#0B1408");

        var view = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(bg, KiwiStyle.MakePen(KiwiPalette.Active.Border, 1), view, 6, 6);

        double y = (PlotTop + PlotBottom) / 2;
        // The 4-pixel inset keeps the peaks, and the staircase levels that round up to them, off
        // the plot's top and bottom edges. Here y is 69 and half is 39.
        double half = (PlotBottom - PlotTop) / 2 - 4;
        dc.DrawLine(new Pen(border, 1), new Point(PlotLeft, y), new Point(PlotRight, y));

        double crush = Crush;

        // Faded clean wave (the reference the staircase deviates from).
        const int n = 180;
        var cleanPts = new Point[n];
        for (int i = 0; i < n; i++)
        {
            double frac = i / (double)(n - 1);
            double x = PlotLeft + PlotWidth * frac;
            cleanPts[i] = new Point(x, y - WaveAt(frac) * half);
        }

        // The clean wave is drawn first, so the accent staircase is stroked over it.
        DrawPolyline(dc, cleanPts, new Pen(faintFg, 1.5));

        // Crushed staircase. Visual partitions: period and levels are both compressed off the
        // real DSP (see XML doc on the class). Levels = stepCount; at crush=0 it reads 16.
        double period = 3 + crush * 22;
        // At crush 0 this gives 2+14 = 16, at crush 0.5 it gives 9, and at crush 1 it gives 2.
        int stepCount = (int)Math.Round(2 + (1 - crush) * 14);

        var steps = new List<Point>();
        // The loop deliberately runs one period past PlotRight, and both ends are clamped.
        // Together these ensure the last step reaches the right edge instead of stopping short.
        for (double xStart = PlotLeft; xStart < PlotRight + period; xStart += period)
        {
            double x1 = Math.Min(xStart, PlotRight);
            double frac = (x1 - PlotLeft) / PlotWidth;
            double clean = WaveAt(frac);
            // Each sample snaps to a multiple of 1/stepCount. For example, clean=0.6 with
            // stepCount=2 gives Round(1.2)/2 = 0.5.
            double crushed = Math.Round(clean * stepCount) / stepCount;
            double ySample = y - crushed * half;
            double x2 = Math.Min(xStart + period, PlotRight);
            // Each step adds a start point and an end point at the same height. The polyline then
            // draws the vertical jump between one step's end and the next step's start.
            steps.Add(new Point(x1, ySample));
            steps.Add(new Point(x2, ySample));
        }

        DrawPolyline(dc, steps.ToArray(), new Pen(fg, 2.5));

        // Indicator: accent line at the crush macro position.
        double indX = PlotLeft + crush * PlotWidth;
        dc.DrawLine(KiwiStyle.MakePen(KiwiPalette.Active.Accent, 2), new Point(indX, PlotTop - 2), new Point(indX, PlotBottom + 2));
        dc.DrawEllipse(fg, null, new Point(indX, PlotBottom + 2), 4, 4);

        DrawLabels(dc, sub, crush);
    }

    /// <summary>
    /// This is shared by the clean wave and the staircase, so every step samples exactly the curve
    /// drawn behind it.
    /// </summary>
    private static double WaveAt(double frac) => Math.Sin(frac * Cycles * 2 * Math.PI);

    private static void DrawPolyline(DrawingContext dc, Point[] pts, IPen pen)
    {
        // An empty point array has no first point to begin a figure with, so nothing is drawn.
        if (pts.Length == 0) return;
        var geom = new StreamGeometry();
        using (StreamGeometryContext ctx = geom.Open())
        {
            ctx.BeginFigure(pts[0], false);
            for (int i = 1; i < pts.Length; i++) ctx.LineTo(pts[i]);
            ctx.EndFigure(false);
        }
        dc.DrawGeometry(null, pen, geom);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub, double crush)
    {
        FormattedText title = KiwiStyle.SectionHeaderText("Bitcrusher", sub);
        dc.DrawText(title, new Point(PlotLeft, (TopArea - title.Height) / 2));

        FormattedText readout = KiwiStyle.FormatText(
            "Crush  " + Vm.Macros[CrushMacroIndex].FormatDisplay((float)crush),
            13, KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
        dc.DrawText(readout, new Point(PlotRight - readout.Width, (TopArea - readout.Height) / 2));

        FormattedText left = KiwiStyle.FormatText("Clean", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(left, new Point(PlotLeft, PlotBottom + 4));
        FormattedText right = KiwiStyle.FormatText("Crushed", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(right, new Point(PlotRight - right.Width, PlotBottom + 4));
    }

    protected override bool BeginDrag(Point pos)
    {
        // The tolerance is 6 pixels on the sides and top but 8 below. The indicator dot, centred
        // at PlotBottom+2 with radius 4, reaches PlotBottom+6, so the extra margin keeps all of it
        // grabbable.
        if (pos.X < PlotLeft - 6 || pos.X > PlotRight + 6) return false;
        if (pos.Y < PlotTop - 6 || pos.Y > PlotBottom + 8) return false;
        return true;
    }

    protected override void DragTo(Point pos) => SetCrushFromX(pos.X);

    private void SetCrushFromX(double x)
    {
        // X maps linearly to 0..1 and is clamped, so dragging past either end pins the value. For
        // example, x=280 gives (280-16)/528 = 0.5.
        double f = Math.Clamp((x - PlotLeft) / PlotWidth, 0, 1);
        // The new value is written to the macro before NotifyValueChanged is raised.
        Vm.SetMacro(CrushMacroIndex, (float)f);
        NotifyValueChanged();
    }
}

/// <summary>
/// Chorus hero. A fundamental wave with two slightly-detuned-and-phase-shifted copies (the
/// "voices") overlaid. The detune + phase offset grows with depth, emulating the thickened
/// smear a chorus adds around the fundamental. Drag horizontally to set depth.
/// </summary>
internal sealed class ChorusVisualizer : EffectHeroControl
{
    private const int DepthMacroIndex = 0;
    private const double ViewWidth = 560;
    private const double ViewHeight = 132;
    private const double Pad = 16;
    private const double TopArea = 26;
    private const double BottomArea = 20;
    /// <summary>
    /// The cycle count is used by every voice, so a depth of zero makes all three curves coincide.
    /// </summary>
    private const double Cycles = 2.5;

    public ChorusVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        RedrawWhenMacrosChange(DepthMacroIndex);
    }

    public override IReadOnlyList<int> OwnedMacros => [DepthMacroIndex];

    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotTop => TopArea;
    private double PlotBottom => ViewHeight - BottomArea;
    private double PlotWidth => PlotRight - PlotLeft;

    private double Depth => Vm.GetMacro(DepthMacroIndex);

    public override void Render(DrawingContext dc)
    {
        IBrush border = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        IBrush sub = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        IBrush fg = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        IBrush faintFg = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 80);
        IBrush bg = KiwiStyle.MakeBrush("#0B1408");

        var view = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(bg, KiwiStyle.MakePen(KiwiPalette.Active.Border, 1), view, 6, 6);

        double y = (PlotTop + PlotBottom) / 2;
        double half = (PlotBottom - PlotTop) / 2 - 4;
        dc.DrawLine(new Pen(border, 1), new Point(PlotLeft, y), new Point(PlotRight, y));

        double d = Depth;

        // Faint detuned voices (drawn first so the fundamental sits on top).
        DrawVoice(dc, new Pen(faintFg, 2), y, half, d, voice: -1);
        DrawVoice(dc, new Pen(faintFg, 2), y, half, d, voice: +1);

        // Fundamental (bolder).
        DrawVoice(dc, new Pen(fg, Cycles), y, half, d, voice: 0);

        // Indicator: a vertical accent line at the position of the depth macro.
        double indX = PlotLeft + d * PlotWidth;
        dc.DrawLine(KiwiStyle.MakePen(KiwiPalette.Active.Accent, 2), new Point(indX, PlotTop - 2), new Point(indX, PlotBottom + 2));
        dc.DrawEllipse(fg, null, new Point(indX, PlotBottom + 2), 4, 4);

        DrawLabels(dc, sub, d);
    }

    private void DrawVoice(DrawingContext dc, IPen pen, double centerY, double halfH, double depth, int voice)
    {
        // Voice 0 = fundamental; ±1 = detuned + phase-shifted copies.
        double detune = 1.0 + voice * depth * 0.05;
        double phaseShift = voice * depth * 1.4;
        // The side voices are drawn at 85% of the fundamental's height, which keeps them visibly
        // behind it.
        double amp = voice == 0 ? 1.0 : 0.85;

        const int n = 180;
        var pts = new Point[n];
        for (int i = 0; i < n; i++)
        {
            double frac = i / (double)(n - 1);
            double x = PlotLeft + PlotWidth * frac;
            // Detune stretches the frequency, so the offset between voices grows toward the right
            // edge, while phaseShift offsets the whole curve evenly.
            double angle = frac * Cycles * 2 * Math.PI * detune + phaseShift;
            double ySample = Math.Sin(angle);
            pts[i] = new Point(x, centerY - ySample * halfH * amp);
        }

        var geom = new StreamGeometry();
        using (StreamGeometryContext ctx = geom.Open())
        {
            ctx.BeginFigure(pts[0], false);
            for (int i = 1; i < pts.Length; i++) ctx.LineTo(pts[i]);
            ctx.EndFigure(false);
        }
        dc.DrawGeometry(null, pen, geom);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub, double depth)
    {
        FormattedText title = KiwiStyle.SectionHeaderText("Chorus", sub);
        dc.DrawText(title, new Point(PlotLeft, (TopArea - title.Height) / 2));

        FormattedText readout = KiwiStyle.FormatText(
            "Depth  " + Vm.Macros[DepthMacroIndex].FormatDisplay((float)depth),
            13, KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.UITypeface);
        dc.DrawText(readout, new Point(PlotRight - readout.Width, (TopArea - readout.Height) / 2));

        FormattedText left = KiwiStyle.FormatText("Subtle", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(left, new Point(PlotLeft, PlotBottom + 4));
        FormattedText right = KiwiStyle.FormatText("Lush", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(right, new Point(PlotRight - right.Width, PlotBottom + 4));
    }

    protected override bool BeginDrag(Point pos)
    {
        // This uses the same hit box as the bitcrusher, including 8 pixels of slack below the plot
        // for the indicator dot.
        if (pos.X < PlotLeft - 6 || pos.X > PlotRight + 6) return false;
        if (pos.Y < PlotTop - 6 || pos.Y > PlotBottom + 8) return false;
        return true;
    }

    protected override void DragTo(Point pos) => SetDepthFromX(pos.X);

    private void SetDepthFromX(double x)
    {
        // This mirrors the indicator mapping: x at PlotLeft gives 0, x at PlotRight gives 1, and
        // anything beyond is clamped.
        double f = Math.Clamp((x - PlotLeft) / PlotWidth, 0, 1);
        Vm.SetMacro(DepthMacroIndex, (float)f);
        NotifyValueChanged();
    }
}
