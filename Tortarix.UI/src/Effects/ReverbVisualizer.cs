using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// Hero control (<see cref="EffectHeroControl"/>) for the Reverb: a decay envelope over a
/// faded set of deterministic reflections — pre-delay span, then the exponential tail.
/// Pre-delay and Decay are dragged by their handles; with Sync on, both snap to the
/// <see cref="SyncLabels"/> divisions.</summary>
internal sealed class ReverbVisualizer : EffectHeroControl
{
    /// <summary>
    /// Fraction places a reflection along the span from the pre-delay start to the plot's right
    /// edge, not along the decay length, so reflections past the decay end are simply drawn very
    /// short.
    /// </summary>
    private readonly record struct Reflection(double Fraction, double Height);

    // Fixed seed for the cosmetic reflection cloud shown inside the decay envelope —
    // Fraction is a position along the tail span (0–1), Height is the relative reflection
    // amplitude.
    private static readonly Reflection[] Reflections = BuildReflections();

    /// <summary>
    /// Macro slot numbers; they must match the Reverb card's macro order, since both the redraw
    /// list and the owned list are built from them.
    /// </summary>
    private const int SizeMacroIndex = 0;
    private const int DecayMacroIndex = 2;
    private const int PreDelayMacroIndex = 3;
    private const int DampingMacroIndex = 4;
    private const int SyncMacroIndex = 9;

    /// <summary>
    /// PlotWidth works out to 528 and PlotHeight to 86; the handle, label and hit-test offsets
    /// below are tuned to these sizes.
    /// </summary>
    private const double ViewWidth = 560, ViewHeight = 130;
    private const double Pad = 16;
    private const double TopArea = 26;   // "Tail" header + SYNC badge.
    private const double BottomArea = 18; // pre-delay / decay labels row.

    /// <summary>
    /// Changing the count also changes the seeded sequence each reflection draws from, so the whole
    /// cloud shifts.
    /// </summary>
    private const int ReflectionCount = 70;
    // Pre-delay's own span, as a fixed fraction of the plot width.
    private const double PreSpanFraction = 0.35;

    /// <summary>Sync-ON snap positions.</summary>
    private static readonly string[] SyncLabels = { "1/16", "1/8", "1/8d", "1/4", "1/4d", "1/2", "1/2d", "1 bar", "1½ bar" };

    /// <summary>Which handle a drag gesture holds.</summary>
    private enum Handle
    {
        None,
        Start,
        End,
    }

    /// <summary>
    /// Chosen once in BeginDrag and kept until EndDrag, so a drag never switches handles when it
    /// crosses the other one.
    /// </summary>
    private Handle _handle = Handle.None;

    /// <summary>Redraws whenever Size, Decay, Pre-delay, Damping or Sync change.</summary>
    public ReverbVisualizer(EffectCardViewModel vm) : base(vm, ViewWidth, ViewHeight)
    {
        // Size and Damping only change how the panel is drawn and Sync changes the snapping, so
        // they trigger redraws but are not owned.
        RedrawWhenMacrosChange(new[] { SizeMacroIndex, DecayMacroIndex, PreDelayMacroIndex, DampingMacroIndex, SyncMacroIndex });
    }

    /// <summary>Decay + Pre-delay: the two macros this control's handles drive.</summary>
    public override IReadOnlyList<int> OwnedMacros => new[] { DecayMacroIndex, PreDelayMacroIndex };

    private double PlotLeft => Pad;
    private double PlotRight => ViewWidth - Pad;
    private double PlotTop => TopArea;
    private double PlotBottom => ViewHeight - BottomArea;
    private double PlotWidth => PlotRight - PlotLeft;
    private double PlotHeight => PlotBottom - PlotTop;
    private bool Synced => Vm.GetMacro(SyncMacroIndex) >= 0.5f;
    private double Size => Vm.GetMacro(SizeMacroIndex);
    private double Damping => Vm.GetMacro(DampingMacroIndex);
    /// <summary>
    /// The pre-delay handle can reach only the first 35% of the plot: a value of 1 puts it at 16 +
    /// 0.35 × 528 ≈ 200.8.
    /// </summary>
    private double StartX => PlotLeft + Snap(Vm.GetMacro(PreDelayMacroIndex)) * PreSpanFraction * PlotWidth;
    /// <summary>
    /// The tail is at least 15% of the width (79.2 px) and is cut off at the right edge, so a late
    /// pre-delay with a long decay leaves a shorter tail than the value implies.
    /// </summary>
    private double DecayLen => Math.Min((0.15 + Snap(Vm.GetMacro(DecayMacroIndex)) * 0.85) * PlotWidth, PlotRight - StartX);
    private double EndX => Math.Min(StartX + DecayLen, PlotRight);

    public override void Render(DrawingContext dc)
    {
        var stroke = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var sub = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var accent = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        // Damping fades the reflection lines: alpha runs from 150 when Damping is 0 down to 67
        // when it is 1.
        var fillLine = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, (byte)(150 * (1 - 0.55 * Damping)));
        var fillWash = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 45);

        // Dark backing frame.
        var bounds = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(KiwiStyle.MakeBrush("#0B1408"), KiwiStyle.MakePen(KiwiPalette.Active.Border, 1), bounds, 6, 6);

        // Baseline
        dc.DrawLine(new Pen(stroke), new Point(PlotLeft, PlotBottom), new Point(PlotRight, PlotBottom));

        // Decay envelope + reflection cloud under it, scaled by Size.
        double startX = StartX;
        // StartX and DecayLen are read once per frame so the envelope, the reflections and the
        // handles all use the same snapped values.
        double decayLen = DecayLen;
        {
            const int samples = 120;
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(new Point(startX, PlotBottom), true);
                for (int i = 0; i <= samples; i++)
                {
                    // The envelope is sampled all the way to PlotRight rather than only to the
                    // decay end, so the tail keeps fading past the decay handle.
                    double xx = startX + (PlotRight - startX) * i / samples;
                    ctx.LineTo(new Point(xx, PlotBottom - EnvAt(xx, startX, decayLen) * PlotHeight), true);
                }
                ctx.LineTo(new Point(PlotRight, PlotBottom), true);
                ctx.EndFigure(true);
            }
            dc.DrawGeometry(fillWash, null, geo);
        }

        // Size scales reflection height from 60% to 100%; it never changes where reflections sit.
        double sizeBoost = 0.6 + 0.4 * Size;
        foreach (var r in Reflections)
        {
            double x = startX + r.Fraction * (PlotRight - startX);
            double h = r.Height * sizeBoost * EnvAt(x, startX, decayLen) * PlotHeight;
            // Reflections shorter than one pixel are skipped, which thins the cloud toward the end
            // of the tail.
            if (h < 1) continue;
            dc.DrawLine(new Pen(fillLine, 1.5), new Point(x, PlotBottom), new Point(x, PlotBottom - h));
        }

        // Dry click at the left edge.
        dc.DrawLine(new Pen(accent, 3), new Point(PlotLeft, PlotBottom), new Point(PlotLeft, PlotTop));
        dc.DrawEllipse(accent, null, new Point(PlotLeft, PlotTop), 4, 4);

        // Pre-delay span marker.
        if (startX > PlotLeft + 1)
            dc.DrawLine(new Pen(sub, 1, new DashStyle(new double[] { 2, 3 }, 0)), new Point(PlotLeft, PlotBottom + 9), new Point(startX, PlotBottom + 9));

        // Pre-delay handle.
        DrawHandle(dc, accent, sub, startX, start: true);

        // Decay handle — at the decay end.
        double endX = EndX;
        dc.DrawLine(new Pen(sub, 1, new DashStyle(new double[] { 2, 3 }, 0)), new Point(endX, PlotTop), new Point(endX, PlotBottom));
        DrawHandle(dc, accent, sub, endX, start: false);

        DrawLabels(dc, sub, startX, endX);
    }

    /// <summary>
    /// At x = startX + decayLen the envelope is e^-3 ≈ 0.05, so the decay handle marks roughly the
    /// point where the tail is down to 5%. DecayLen is at least 79.2 px when the pre-delay is
    /// within its span, so the division is never by zero.
    /// </summary>
    private double EnvAt(double x, double startX, double decayLen)
        => x < startX ? 0 : Math.Exp(-3 * (x - startX) / decayLen);

    /// <summary>Diamond handle on the baseline at <paramref name="x"/> — filled for pre-delay,
    /// outlined for decay.</summary>
    private void DrawHandle(DrawingContext dc, IBrush accent, IBrush ring, double x, bool start)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(x, PlotBottom - 7), true);
            ctx.LineTo(new Point(x + 6, PlotBottom), true);
            ctx.LineTo(new Point(x, PlotBottom + 7), true);
            ctx.LineTo(new Point(x - 6, PlotBottom), true);
            ctx.EndFigure(true);
        }
        dc.DrawGeometry(start ? accent : null, new Pen(start ? ring : accent, 1.5), geo);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub, double startX, double endX)
    {
        // Top header band — "Tail" left + SYNC badge right.
        {
            var tailText = KiwiStyle.SectionHeaderText("Tail", sub);
            dc.DrawText(tailText, new Point(PlotLeft, (TopArea - tailText.Height) / 2));

            if (Synced)
            {
                var badge = KiwiStyle.FormatText("SYNC", 11, KiwiStyle.MakeBrush(KiwiPalette.Active.Accent), KiwiStyle.UITypeface);
                dc.DrawText(badge, new Point(PlotRight - badge.Width, (TopArea - badge.Height) / 2));
            }
        }

        // Bottom labels row — pre-delay value (left, at its own handle) + decay value (right).
        var preText = KiwiStyle.FormatText($"pre {ValueLabel(PreDelayMacroIndex)}", 11, sub, KiwiStyle.NormalTypeface);
        // The pre-delay label follows its handle but is clamped so it cannot run past the right
        // edge.
        dc.DrawText(preText, new Point(Math.Min(startX, PlotRight - preText.Width), PlotBottom + 3));
        var decText = KiwiStyle.FormatText($"decay {ValueLabel(DecayMacroIndex)}", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(decText, new Point(PlotRight - decText.Width, PlotBottom + 3));
    }

    private string ValueLabel(int macroIndex)
    {
        float v = Vm.GetMacro(macroIndex);
        // With Sync on, the stored value is shown by its division name instead of the macro's own
        // formatting.
        return Synced
            ? SyncLabels[DivisionIndex(v)]
            : Vm.Macros[macroIndex].FormatDisplay(v);
    }

    protected override bool BeginDrag(Point pos)
    {
        // Only the vertical band around the plot and the label row below it starts a drag; any x
        // is accepted.
        if (pos.Y < PlotTop - 8 || pos.Y > PlotBottom + 12) return false;
        // The nearer handle wins, and on a tie the pre-delay handle is chosen.
        _handle = Math.Abs(pos.X - StartX) <= Math.Abs(pos.X - EndX) ? Handle.Start : Handle.End;
        return true;
    }

    protected override void DragTo(Point pos) => Drag(pos.X);

    protected override void EndDrag() => _handle = Handle.None;

    private void Drag(double x)
    {
        if (_handle == Handle.Start)
        {
            // This is the inverse of StartX: the full 0–1 range covers only the pre-delay span.
            double frac = Math.Clamp((x - PlotLeft) / (PreSpanFraction * PlotWidth), 0, 1);
            Vm.SetMacro(PreDelayMacroIndex, (float)QuantizeIfSynced(frac));
        }
        else
        {
            double start = StartX;
            // This inverts DecayLen measured from the current start, ignoring the right-edge cap.
            // Positions closer than 15% of the width after the start clamp to 0.
            double frac = Math.Clamp(((x - start) / PlotWidth - 0.15) / 0.85, 0, 1);
            Vm.SetMacro(DecayMacroIndex, (float)QuantizeIfSynced(frac));
        }
        NotifyValueChanged();
    }

    /// <summary>Sync-ON reads Decay/Pre-delay back through the same division ladder
    /// (<see cref="DivisionIndex"/>) the labels use.</summary>
    private double Snap(double frac) => Synced ? DivisionIndex((float)frac) / (double)(SyncLabels.Length - 1) : frac;

    /// <summary>Promotes a just-dragged free fraction to the nearest division's fraction
    /// when Sync is ON.</summary>
    private double QuantizeIfSynced(double frac) => Synced ? DivisionIndex((float)frac) / (double)(SyncLabels.Length - 1) : frac;

    /// <summary>
    /// With 9 divisions, value × 8 is rounded: for example, 0.3 becomes 2.4, then 2, which is
    /// "1/8d" and is drawn at 0.25.
    /// </summary>
    private static int DivisionIndex(float value) => Math.Clamp((int)Math.Round(value * (SyncLabels.Length - 1)), 0, SyncLabels.Length - 1);

    private static Reflection[] BuildReflections()
    {
        // A fixed seed keeps the cloud the same on every run and for every instance.
        var seed = new Random(4321);
        return Enumerable.Range(0, ReflectionCount)
            .Select(i => new Reflection(seed.NextDouble(), 0.2 + seed.NextDouble() * 0.8))
            .ToArray();
    }
}
