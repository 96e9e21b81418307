namespace Tortarix.UI.Instruments.Drums;

/// <summary>
/// Geometry of one lane of the step grid: the grid starts right of the 180 px lane header and a
/// tick lands at the same x in every lane, whatever the lane's step count or rate.
/// </summary>
internal readonly struct DrumGridMetrics(double pxPerTick, int stepCount, long stepTicks)
{
    public const double GridLeft = 180;
    private const double RightMargin = 16;
    private const double PadGap = 2;

    public double RowHeight => 34;
    public double PadSize => 26;
    public int StepCount => stepCount;
    public long StepTicks => stepTicks;
    public long SpanTicks => stepCount * stepTicks;
    private double ColumnWidth => stepTicks * pxPerTick;
    public double PadWidth => Math.Max(1, ColumnWidth - PadGap);

    /// <summary>The right edge of the lane's last step.</summary>
    public double TotalWidth => TickToX(SpanTicks);

    /// <summary>Pixels per tick that fit the span into the width right of the header.</summary>
    public static double PixelsPerTickFor(double width, long span) =>
        span <= 0 ? 0 : Math.Max(0, width - GridLeft - RightMargin) / span;

    public double PadTop(double rowY) => rowY + (RowHeight - PadSize) / 2;

    public double StepLeft(int step) => TickToX(step * stepTicks);

    public double TickToX(long tick) => GridLeft + tick * pxPerTick;

    /// <summary>The step under x, or -1 over the header or past the lane's last step.</summary>
    public int StepAt(double x)
    {
        if (x < GridLeft || ColumnWidth <= 0) return -1;
        int step = (int)((x - GridLeft) / ColumnWidth);
        return step < stepCount ? step : -1;
    }
}
