using System;
using Tortarix.Sequencer;

namespace Tortarix.UI.Instruments.Guitar;

/// <summary>Timeline lane a pointer event lands in. There are four bands, in track order.</summary>
internal enum GuitarTimelineLane
{
    /// <summary>
    /// Not a band; marks a point above or below all four lanes.
    /// </summary>
    None,
    Ruler,
    Harmony,
    Chords,
    Strumming,
}

/// <summary>The destination of a pointer event, or <see cref="None"/> for a wasted click.</summary>
internal readonly record struct GuitarTimelineHit(GuitarTimelineLane Lane, int Bar, long Tick)
{
    /// <summary>
    /// -1 for bar and tick so a miss never looks like bar 0 or tick 0.
    /// </summary>
    public static GuitarTimelineHit None { get; } = new(GuitarTimelineLane.None, -1, -1);
}

/// <summary>
/// Pure geometry of the tab's own bar timeline — the single thing that decides whether
/// screen coordinates become bars and ticks. Deliberately free of Avalonia types so the
/// aiming rules are testable without a visual tree or a pixel.
///
/// Bars are separated by <see cref="BarGap"/> and share the viewport equally; below a
/// minimum bar width the timeline scrolls horizontally instead of squashing further.
/// Zoom multiplies the bar width for display.
/// </summary>
internal sealed class GuitarBarMetrics
{
    public const int MinZoom = 1;
    public const int MaxZoom = 4;

    public const double BarGap = 2;
    public const double RulerHeight = 14;
    public const double HarmonyHeight = 15;
    public const double ChordHeight = 34;
    public const double StrummingHeight = 24;

    /// <remarks>
    /// Smallest bar width at zoom 1. Narrower than this the timeline scrolls instead of
    /// squashing further.
    /// </remarks>
    private const double MinBarWidth = 38;

    /// <remarks>
    /// Below this bar width the timeline is read-only; see <see cref="IsEditable"/>.
    /// </remarks>
    private const double MinAimableBarWidth = 20;

    public GuitarBarMetrics(double viewportWidth, int totalBars, int zoom = 1, double scrollX = 0)
    {
        ViewportWidth = Math.Max(0, viewportWidth);
        // At least one bar, so the per-bar divisions below never divide by zero.
        TotalBars = Math.Max(1, totalBars);
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);

        // Equal share of the viewport after the gaps; e.g. 400 wide and 4 bars gives (400 − 6) / 4
        // = 98.5.
        var fitted = (ViewportWidth - (TotalBars - 1) * BarGap) / TotalBars;
        // The floor applies before zoom, so zoom 2 on a 98.5 fit gives 197, and a 20 fit gives 38
        // × 2 = 76.
        BarWidth = Math.Max(MinBarWidth, fitted) * Zoom;
        // Must run after BarWidth is set, because the clamp reads ContentWidth.
        ScrollX = ClampScroll(scrollX);
    }

    public double ScrollX { get; }

    /// <value>Zoom multiplier, clamped to [<see cref="MinZoom"/>, <see cref="MaxZoom"/>]; 1 is the floor unit.</value>
    public int Zoom { get; }

    public int TotalBars { get; }
    public double ViewportWidth { get; }
    public double BarWidth { get; }

    /// <summary>
    /// Full timeline width, gaps included; exceeds <see cref="ViewportWidth"/> when the
    /// timeline scrolls.
    /// </summary>
    public double ContentWidth => TotalBars * BarWidth + (TotalBars - 1) * BarGap;
    public long TotalTicks => (long)TotalBars * SequencerClock.TicksPerBar;

    /// <value><c>true</c> when <see cref="ContentWidth"/> fits the viewport with no horizontal overflow or stale scroll offset.</value>
    public bool FitsViewport => ContentWidth <= ViewportWidth + 0.5;

    /// <value><c>true</c> when <see cref="BarWidth"/> reaches <see cref="MinAimableBarWidth"/>, so tick-precise pointer hits are possible.</value>
    public bool IsEditable => BarWidth >= MinAimableBarWidth;

    /// <value>Top edge of the per-bar harmony lane, equal to <see cref="RulerHeight"/>.</value>
    public double HarmonyTop => RulerHeight;

    /// <value>Top edge of the chord lane, equal to <see cref="HarmonyTop"/> + <see cref="HarmonyHeight"/>.</value>
    public double ChordTop => HarmonyTop + HarmonyHeight;

    /// <value>Top edge of the strumming lane, equal to <see cref="ChordTop"/> + <see cref="ChordHeight"/>.</value>
    public double StrummingTop => ChordTop + ChordHeight;

    /// <value>Total timeline height, the sum of the four band heights from <see cref="RulerHeight"/> through <see cref="StrummingHeight"/>.</value>
    public double TotalHeight => StrummingTop + StrummingHeight;

    /// <summary>
    /// Clamps an intended horizontal scroll offset into the renderable span.
    /// </summary>
    public double ClampScroll(double scrollX)
    {
        double maxScroll = Math.Max(0, ContentWidth - ViewportWidth);
        // NaN or infinite offsets fall back to 0 instead of propagating into every position.
        return Math.Clamp(double.IsFinite(scrollX) ? scrollX : 0, 0, maxScroll);
    }

    public double BarLeft(int bar) => -ScrollX + bar * (BarWidth + BarGap);

    public double TickToX(long tick)
    {
        long ticksPerBar = SequencerClock.TicksPerBar;
        // Floor, not truncation, so negative ticks land in the bar before zero rather than bar 0.
        int bar = (int)Math.Floor((double)tick / ticksPerBar);
        long within = tick - (long)bar * ticksPerBar;
        return BarLeft(bar) + ((double)within / ticksPerBar) * BarWidth;
    }

    public long XToTick(double x)
    {
        if (BarWidth <= 0) return 0;

        // Truncation picks the bar whose slot, bar plus trailing gap, holds x; x over a gap maps
        // to the bar on its left.
        int bar = Math.Clamp((int)((x + ScrollX) / (BarWidth + BarGap)), 0, TotalBars - 1);
        double local = (x + ScrollX - (bar * (BarWidth + BarGap))) / BarWidth;
        // Clamping to 0.999 keeps a point at a bar's right edge or in its gap inside that bar
        // instead of at the next bar's first tick.
        return (long)((Math.Clamp(local, 0, 0.999) + bar) * SequencerClock.TicksPerBar);
    }

    /// <summary>Bar under <paramref name="x"/>, or -1 over a gap or outside the timeline.</summary>
    public int BarAt(double x)
    {
        for (int i = 0; i < TotalBars; i++)
        {
            double left = BarLeft(i);
            // Bars are scanned left to right, so x left of this bar lies in the previous gap or
            // before the timeline.
            if (x < left) return -1;
            if (x < left + BarWidth) return i;
        }

        return -1;
    }

    public GuitarTimelineLane LaneAt(double y)
    {
        if (y < 0) return GuitarTimelineLane.None;
        // Bands are checked top to bottom; each upper bound is the next band's top edge, so edges
        // belong to the lower band.
        if (y < HarmonyTop) return GuitarTimelineLane.Ruler;
        if (y < ChordTop) return GuitarTimelineLane.Harmony;
        if (y < StrummingTop) return GuitarTimelineLane.Chords;
        if (y < TotalHeight) return GuitarTimelineLane.Strumming;
        return GuitarTimelineLane.None;
    }

    /// <summary>
    /// Full two-axis aim; returns <see cref="GuitarTimelineHit.None"/> outside a lane or a bar.
    /// </summary>
    public GuitarTimelineHit HitTest(double x, double y)
    {
        GuitarTimelineLane lane = LaneAt(y);
        if (lane is GuitarTimelineLane.None) return GuitarTimelineHit.None;

        int bar = BarAt(x);
        // Ticks are computed only for hits on a bar, so gap clicks return None even though XToTick
        // would map them to a bar.
        return bar < 0 ? GuitarTimelineHit.None : new GuitarTimelineHit(lane, bar, XToTick(x));
    }
}
