using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Track = Tortarix.Sequencer.Model.Track;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Song.Arrangement;

/// <summary>
/// The free-form clip timeline in a scroller. The surface reads the tracks from the project, so
/// project changes only need a redraw.
/// </summary>
internal sealed class FreeFormArrangementGrid : UserControl
{
    public FreeFormArrangementGrid(ProjectService projectService, CompositionService compositionService, IMessageBus bus)
    {
        Surface = new FreeFormArrangementSurface(projectService, compositionService);
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Surface,
        };

        Surface.AddTrackRequested += () => AddTrackRequested?.Invoke();
        Surface.OpenClipRequested += (track, placement) => OpenClipRequested?.Invoke(track, placement);

        // Every message is handled the same way, because the surface reads its data from the
        // project when it measures and renders.
        bus.Subscribe<ProjectLoadedMessage>(_ => Invalidate());
        bus.Subscribe<SectionListChangedMessage>(_ => Invalidate());
        bus.Subscribe<TrackListChangedMessage>(_ => Invalidate());
        bus.Subscribe<SectionChangedMessage>(_ => Invalidate());
        bus.Subscribe<TrackChangedMessage>(_ => Invalidate());
        bus.Subscribe<TrackContentChangedMessage>(_ => Invalidate());
        // This uses the same playback redraw timer as the section grid.
        ArrangementGrid.RedrawWhilePlaying(Surface, compositionService);
    }

    internal FreeFormArrangementSurface Surface { get; }

    public event Action? AddTrackRequested;
    public event Action<Track, PatternPlacement>? OpenClipRequested;

    public void Invalidate()
    {
        // Measure is invalidated too, so the scroller picks up a new extent when tracks or clips
        // change.
        Surface.InvalidateMeasure();
        Surface.InvalidateVisual();
    }
}
