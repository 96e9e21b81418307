using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Chords;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// State of the <see cref="HarmonicChordStrip"/>: the open section's chords in section ticks and
/// the key they are read in (both from <see cref="HarmonicChordStripService"/>), the section's
/// length, the selected and hovered cells, and the live playhead (negative when stopped).
/// </summary>
internal sealed class HarmonicChordStripViewModel : ViewModelBase, IMessageReceiver
{
    private readonly CompositionService _composition;
    private readonly HarmonicChordStripService _service;
    private IReadOnlyList<HarmonicSlot> _slots = [];
    private int? _selectedIndex;
    private int? _hoveredIndex;
    private long _sectionLengthTicks;
    private MusicalKey _key = MusicalKey.CMajor;
    private long _playheadTick = -1;

    public HarmonicChordStripViewModel(CompositionService composition, HarmonicChordStripService service)
    {
        _composition = composition;
        _service = service;
        Refresh();
    }

    public IReadOnlyList<HarmonicSlot> Slots { get => _slots; private set => Set(ref _slots, value); }
    public int? SelectedIndex { get => _selectedIndex; set => Set(ref _selectedIndex, value); }
    public int? HoveredIndex { get => _hoveredIndex; set => Set(ref _hoveredIndex, value); }
    public long SectionLengthTicks { get => _sectionLengthTicks; set => Set(ref _sectionLengthTicks, value); }
    public MusicalKey Key { get => _key; private set => Set(ref _key, value); }
    public long PlayheadTick { get => _playheadTick; set => Set(ref _playheadTick, value); }

    public void Receive(IMessageBus bus)
    {
        bus.Subscribe<HarmonicProgressionChangedMessage>(_ => Refresh());
        bus.Subscribe<SectionChangedMessage>(_ => Refresh());
        bus.Subscribe<TrackChangedMessage>(_ => Refresh());
        bus.Subscribe<ProjectLoadedMessage>(_ => Refresh());
        Refresh();
    }

    private void Refresh()
    {
        Slots = _service.SectionProgression;
        Key = _service.Key;
        if (_composition.CurrentSection is { } section)
            SectionLengthTicks = section.LengthTicks;
        // A selection past the new slot list points at nothing.
        if (SelectedIndex >= Slots.Count) SelectedIndex = null;
    }
}
