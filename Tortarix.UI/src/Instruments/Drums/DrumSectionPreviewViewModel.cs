using Tortarix.Sequencer.Drums;
using Tortarix.UI.Core.Controls;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>A bar of the section preview was picked, with the layer to edit there.</summary>
internal sealed record DrumPreviewBarClick(int BarIndex, DrumLayer Layer);

/// <summary>A cell of the shown layer was clicked in the section preview.</summary>
internal sealed record DrumPreviewEdit(int Voice, int Step, bool Remove);

internal sealed class DrumSectionPreviewViewModel : ViewModelBase
{
    public const int MinZoom = 1;
    public const int MaxZoom = 3;

    private DrumPattern? _pattern;
    private int _totalBars = 1;
    private int _zoom = MinZoom;
    private double _scrollX;
    private long _seekTick = -1;
    private int _activeBarIndex;
    private DrumLayer _activeLayer = DrumLayer.Groove;
    private long _playheadTick = -1;

    public DrumPattern? Pattern { get => _pattern; set => Set(ref _pattern, value); }
    public int TotalBars { get => _totalBars; set => Set(ref _totalBars, Math.Max(1, value)); }
    public int Zoom { get => _zoom; set => Set(ref _zoom, Math.Clamp(value, MinZoom, MaxZoom)); }
    public double ScrollX { get => _scrollX; set => Set(ref _scrollX, value); }

    /// <summary>Where playback starts from, in section ticks; -1 = none set.</summary>
    public long SeekTick { get => _seekTick; set => Set(ref _seekTick, value); }

    public int ActiveBarIndex { get => _activeBarIndex; set => Set(ref _activeBarIndex, value); }
    public DrumLayer ActiveLayer { get => _activeLayer; set => Set(ref _activeLayer, value); }

    /// <summary>The section-relative playhead; negative while stopped.</summary>
    public long PlayheadTick { get => _playheadTick; set => Set(ref _playheadTick, value); }
}

/// <summary>A point of the preview's bar grid: its bar, step and voice, or <see cref="None"/>.</summary>
internal readonly record struct DrumPreviewHit(int Bar, int Step, int Voice, bool IsCell)
{
    public static DrumPreviewHit None { get; } = new(-1, -1, -1, false);
}

/// <summary>
/// Geometry of the section preview: a status row and a chip row on top, then one row per voice
/// with the section's bars side by side right of an icon gutter. Bars share the width equally;
/// below a minimum width the preview scrolls. Zoom widens the bars and heightens the rows.
/// </summary>
internal sealed class DrumPreviewMetrics
{
    private const double BarGap = 3;
    private const double MinBarWidth = 48;
    private const double MinAimableStepWidth = 6;
    private const double MinAimableRowHeight = 10;

    private readonly double _width;
    private readonly long _gridTicks;

    public DrumPreviewMetrics(double width, int totalBars, int stepCount, int voiceCount, long gridTicks, int zoom, double scrollX)
    {
        _width = Math.Max(0, width);
        TotalBars = Math.Max(1, totalBars);
        StepCount = Math.Max(1, stepCount);
        VoiceCount = Math.Max(0, voiceCount);
        _gridTicks = Math.Max(1, gridTicks);
        Zoom = Math.Clamp(zoom, DrumSectionPreviewViewModel.MinZoom, DrumSectionPreviewViewModel.MaxZoom);

        double fitted = (_width - IconGutter - (TotalBars - 1) * BarGap) / TotalBars;
        BarWidth = Math.Max(MinBarWidth, fitted) * Zoom;
        RowHeight = 4 + 4 * Zoom;
        ScrollX = ClampScroll(scrollX);
    }

    /// <summary>The voices' glyph column left of the bars.</summary>
    public double IconGutter => 18;

    /// <summary>Below the status row (16 px) and the chip row.</summary>
    public double LanesTop => 34;

    public int TotalBars { get; }
    public int StepCount { get; }
    public int VoiceCount { get; }
    public int Zoom { get; }
    public double ScrollX { get; }
    public double BarWidth { get; }
    public double RowHeight { get; }
    public double StepWidth => BarWidth / StepCount;
    public long TotalTicks => TotalBars * _gridTicks;
    public double TotalHeight => LanesTop + VoiceCount * RowHeight + 2;

    /// <summary>Cells are big enough to aim at one step of one voice.</summary>
    public bool IsEditable => StepWidth >= MinAimableStepWidth && RowHeight >= MinAimableRowHeight;

    private double ContentWidth => TotalBars * BarWidth + (TotalBars - 1) * BarGap;

    public double ClampScroll(double scrollX)
    {
        double maxScroll = Math.Max(0, ContentWidth - (_width - IconGutter));
        return Math.Clamp(double.IsFinite(scrollX) ? scrollX : 0, 0, maxScroll);
    }

    public double BarLeft(int bar) => IconGutter - ScrollX + bar * (BarWidth + BarGap);

    public double TickToX(long tick)
    {
        int bar = (int)Math.Floor((double)tick / _gridTicks);
        long within = tick - bar * _gridTicks;
        return BarLeft(bar) + (double)within / _gridTicks * BarWidth;
    }

    /// <summary>The section tick under x; -1 over the icon gutter or past the last bar.</summary>
    public long XToTick(double x)
    {
        if (x < IconGutter) return -1;
        int bar = (int)((x - IconGutter + ScrollX) / (BarWidth + BarGap));
        if (bar >= TotalBars) return -1;
        double local = (x - BarLeft(bar)) / BarWidth;
        // A point in the gap after a bar stays inside that bar.
        return (long)((bar + Math.Clamp(local, 0, 0.999)) * _gridTicks);
    }

    /// <summary>The bar under x, or -1 over a gap, the icon gutter or outside the bars.</summary>
    public int BarAt(double x)
    {
        if (x < IconGutter) return -1;
        for (int i = 0; i < TotalBars; i++)
        {
            double left = BarLeft(i);
            if (x < left) return -1;
            if (x < left + BarWidth) return i;
        }
        return -1;
    }

    public DrumPreviewHit HitTest(double x, double y)
    {
        if (y < LanesTop || y >= LanesTop + VoiceCount * RowHeight) return DrumPreviewHit.None;
        int bar = BarAt(x);
        if (bar < 0) return DrumPreviewHit.None;
        int voice = (int)((y - LanesTop) / RowHeight);
        int step = Math.Clamp((int)((x - BarLeft(bar)) / StepWidth), 0, StepCount - 1);
        return new DrumPreviewHit(bar, step, voice, true);
    }
}
