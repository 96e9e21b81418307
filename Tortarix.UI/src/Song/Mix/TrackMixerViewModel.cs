using Tortarix.Audio.Effects;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Song.Mix;

/// <summary>
/// The track mixer overlay: the shared mixer state plus the panel's own expand, hover and
/// volume-drag state, and the section whose effects the strips mark.
/// </summary>
internal sealed class TrackMixerViewModel : MixerViewModelBase
{
    private bool _expanded;
    private int _hoverTrackIndex = -1;
    private HitZone _hoverZone;
    private int _draggingTrackIndex = -1;
    private bool _draggingVolume;

    public TrackMixerViewModel(ProjectService projectService, CompositionService compositionService, AudioEffectService effectService)
        : base(projectService, compositionService, effectService)
    {
    }

    public bool Expanded { get => _expanded; private set => Set(ref _expanded, value); }

    public int HoverTrackIndex { get => _hoverTrackIndex; set => Set(ref _hoverTrackIndex, value); }

    public HitZone HoverZone { get => _hoverZone; set => Set(ref _hoverZone, value); }

    public int DraggingTrackIndex { get => _draggingTrackIndex; set => Set(ref _draggingTrackIndex, value); }

    public bool DraggingVolume { get => _draggingVolume; set => Set(ref _draggingVolume, value); }

    public SectionRegion? CurrentSection => _compositionService.CurrentSection;

    public long SectionStartTick(SectionRegion section) => _compositionService.SectionStartTick(section);

    public void ToggleExpanded() => Expanded = !Expanded;

    public override void Receive(IMessageBus bus)
    {
        base.Receive(bus);
        // The section effect dots follow the selected section.
        bus.Subscribe<SectionChangedMessage>(_ => OnPropertyChanged(nameof(CurrentSection)));
    }
}
