using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Track = Tortarix.Sequencer.Model.Track;
using Avalonia.Threading;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Song.Arrangement;

/// <summary>
/// The section grid (sections × tracks) in a scroller, kept in step with the project through the
/// bus; its requests go up to the host.
/// </summary>
internal sealed class ArrangementGrid : UserControl
{
    private readonly ProjectService _projects;

    public ArrangementGrid(ProjectService projectService, CompositionService compositionService, IMessageBus bus)
    {
        _projects = projectService;
        Surface = new ArrangementSurface(projectService, compositionService);
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Surface,
        };

        Surface.AddTrackRequested += () => AddTrackRequested?.Invoke();
        Surface.OpenEditorRequested += (section, track) => OpenEditorRequested?.Invoke(section, track);
        Surface.CopyToAllRequested += (track, section) => CopyToAllRequested?.Invoke(track, section);

        // A loaded project replaces the lists and also the current section and track, so all of
        // them are read again.
        bus.Subscribe<ProjectLoadedMessage>(_ => Reload(compositionService));
        // These handlers replace the lists from the project instead of patching them.
        bus.Subscribe<SectionListChangedMessage>(_ => Surface.Sections = _projects.Project.Structure.Sections);
        bus.Subscribe<TrackListChangedMessage>(_ => Surface.Tracks = _projects.Project.Tracks);
        bus.Subscribe<SectionChangedMessage>(m => Surface.SelectedSection = m.Section);
        bus.Subscribe<TrackChangedMessage>(m =>
        {
            Surface.SelectedTrack = m.Track;
            // A track change may carry no section. In that case the selected section stays as it
            // was.
            if (m.Section is not null) Surface.SelectedSection = m.Section;
        });
        // A content change leaves the lists as they are, so a redraw is all it needs.
        bus.Subscribe<TrackContentChangedMessage>(_ => Surface.InvalidateVisual());
        RedrawWhilePlaying(Surface, compositionService);
        // This covers a project that was already loaded before these subscriptions existed.
        Reload(compositionService);
    }

    internal ArrangementSurface Surface { get; }

    public event Action? AddTrackRequested;
    public event Action<SectionRegion, Track>? OpenEditorRequested;
    public event Action<Track, SectionRegion>? CopyToAllRequested;

    /// <summary>Reads the section and track lists again and redraws, e.g. after the structure was edited.</summary>
    public void Invalidate()
    {
        Surface.Sections = _projects.Project.Structure.Sections;
        Surface.Tracks = _projects.Project.Tracks;
    }

    private void Reload(CompositionService composition)
    {
        Invalidate();
        Surface.SelectedSection = composition.CurrentSection;
        Surface.SelectedTrack = composition.CurrentTrack;
    }

    /// <summary>Redraws the surface about 30 times a second while playback runs, so its playhead moves.</summary>
    internal static void RedrawWhilePlaying(Control surface, CompositionService composition)
    {
        // 33 ms gives about 30 redraws a second.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        timer.Tick += (_, _) => surface.InvalidateVisual();
        // The timer is started and stopped through the UI thread, whatever thread raises the
        // playback events.
        composition.PlaybackStarted += () => Dispatcher.UIThread.Post(timer.Start);
        composition.PlaybackStopped += () => Dispatcher.UIThread.Post(() =>
        {
            timer.Stop();
            // One more redraw after stopping, so the last frame drawn matches the stopped state.
            surface.InvalidateVisual();
        });
    }
}
