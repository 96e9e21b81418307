using Tortarix.Sequencer;

namespace Tortarix.Generative.Grading;

/// <summary>
/// Rounds tick positions to 16th-note and bar-line grid points.
/// </summary>
public static class Quantiser
{
    /// <summary>
    /// Rounds to the nearest 16th note (120 ticks), halves away from zero;
    /// negative ticks mirror positive ones.
    /// </summary>
    public static long QuantiseTo16th(long tick)
    {
        // 16th-note grid step in ticks.
        long step = SequencerClock.SixteenthNote;
        long half = step / 2;
        // -180 rounds to -240 and 180 to 240. 59 rounds to 0 and 60 to 120.
        if (tick < 0)
            return -(((-tick + half) / step) * step);
        return ((tick + half) / step) * step;
    }

    /// <summary>
    /// 0..15 within a bar, used for offbeat-vs-downbeat labeling.
    /// </summary>
    public static int BarStep16(long tick)
    {
        long q = QuantiseTo16th(tick);
        long bar = SequencerClock.TicksPerBar;
        long step = SequencerClock.SixteenthNote;
        // C# remainder keeps the dividend's sign, so a negative tick needs the bar added back to
        // land inside the bar.
        long mod = q % bar;
        if (mod < 0)
            mod += bar;
        return (int)(mod / step);
    }

    /// <summary>
    /// Nearest bar line to <paramref name="tick"/> and the signed deviation
    /// (<c>tick - barLine</c>); at an exact midpoint the earlier (lower) bar wins.
    /// </summary>
    public static (long BarLine, long Deviation) NearestBarLine(long tick)
    {
        long bar = SequencerClock.TicksPerBar;
        // Floor toward negative infinity so a negative tick lands on the bar
        // line below it, not C#'s truncated-toward-zero division.
        long lower = (tick / bar) * bar;
        // For tick -10, tick / bar truncates to 0, so lower becomes -bar.
        if (tick < 0 && tick % bar != 0L)
            lower -= bar;
        long upper = lower + bar;
        long deviationLower = tick - lower;
        long deviationUpper = upper - tick;
        // The upper deviation is negated so that Deviation is always tick - barLine.
        return System.Math.Abs(deviationLower) <= System.Math.Abs(deviationUpper)
            ? (lower, deviationLower)
            : (upper, -deviationUpper);
    }
}
