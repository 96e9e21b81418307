using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Controls;

namespace Tortarix.UI.Instruments.Guitar;

/// <summary>What the guitar section timeline draws: the section's bars, harmony, chords and strums.</summary>
internal sealed class GuitarSectionTimelineViewModel : ViewModelBase
{
    private int _totalBars = 1;
    private int _zoom = GuitarBarMetrics.MinZoom;
    private double _scrollX;
    private long _sectionLengthTicks;
    private long _selectedTick = -1;
    private long _playheadTick = -1;
    private long _playbackCursorTick;
    private int _fillBar = -1;
    private GuitarSectionPattern? _pattern;
    private IReadOnlyList<HarmonicSlot> _harmony = [];
    private MusicalKey? _currentKey;
    private IReadOnlyList<string?> _barStrumNames = [];

    public int TotalBars { get => _totalBars; set => Set(ref _totalBars, value); }

    /// <summary>Display zoom; kept inside the metrics' zoom range, since the wheel steps it with +=.</summary>
    public int Zoom
    {
        get => _zoom;
        set => Set(ref _zoom, Math.Clamp(value, GuitarBarMetrics.MinZoom, GuitarBarMetrics.MaxZoom));
    }

    public double ScrollX { get => _scrollX; set => Set(ref _scrollX, value); }
    public long SectionLengthTicks { get => _sectionLengthTicks; set => Set(ref _sectionLengthTicks, value); }
    public long SelectedTick { get => _selectedTick; set => Set(ref _selectedTick, value); }
    public long PlayheadTick { get => _playheadTick; set => Set(ref _playheadTick, value); }
    public long PlaybackCursorTick { get => _playbackCursorTick; set => Set(ref _playbackCursorTick, value); }

    /// <summary>0-based bar that holds the fill; -1 when the section has none.</summary>
    public int FillBar { get => _fillBar; set => Set(ref _fillBar, value); }

    public GuitarSectionPattern? Pattern { get => _pattern; set => Set(ref _pattern, value); }
    public IReadOnlyList<HarmonicSlot> Harmony { get => _harmony; set => Set(ref _harmony, value); }
    public MusicalKey? CurrentKey { get => _currentKey; set => Set(ref _currentKey, value); }

    /// <summary>One entry per bar: the name of the strum pattern the bar owns, or null.</summary>
    public IReadOnlyList<string?> BarStrumNames { get => _barStrumNames; set => Set(ref _barStrumNames, value); }
}
