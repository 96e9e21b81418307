using Avalonia.Threading;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Core.Services;

/// <summary>
/// The session state every editor and view shares: the selected track and section, the key and
/// chords of the working project, the arrangement cursor, and playback through the sequencer.
/// Selection changes are announced on the bus as <see cref="TrackChangedMessage"/> and
/// <see cref="SectionChangedMessage"/>, which the editors load their data from.
/// </summary>
/// <remarks>
/// Ticks given to <see cref="Play"/> (start and loop) are relative to the selected section; the
/// sequencer works in song ticks, so playback remembers the start of the section it began in.
/// </remarks>
public sealed class CompositionService
{
    private readonly IMessageBus _bus;
    private readonly GhostNoteService _ghostNotes;
    private readonly ProjectService _projects;
    private readonly PlaybackSequencer _sequencer;
    private IReadOnlyList<NoteEvent> _currentGhostNotes = [];
    private long _playSectionStart;

    public CompositionService(ProjectService projects, PlaybackSequencer sequencer, GhostNoteService ghostNotes, IMessageBus bus)
    {
        _projects = projects;
        _sequencer = sequencer;
        _ghostNotes = ghostNotes;
        _bus = bus;
        bus.Subscribe<ProjectLoadedMessage>(msg =>
        {
            if (msg.Project is null) return;
            CurrentTrack = msg.Project.Tracks.FirstOrDefault();
            CurrentSection = msg.Project.Structure.Sections.FirstOrDefault();
            ArrangementCursorTick = 0;
            RefreshGhostNotes();
            // A loaded project brings its own key; listeners learn of it like of a change.
            _bus.Publish(new MusicalKeyChangedMessage(Key));
            PublishCurrentState();
        });
        bus.Subscribe<TrackListChangedMessage>(_ =>
        {
            // A removed track stops being the selection.
            if (CurrentTrack is not null && !Project.Tracks.Contains(CurrentTrack))
                SelectFallbackTrack();
        });
        bus.Subscribe<SectionListChangedMessage>(_ =>
        {
            if (CurrentSection is not null && !Project.Structure.Sections.Contains(CurrentSection))
            {
                CurrentSection = Project.Structure.Sections.FirstOrDefault();
                PublishCurrentState();
            }
        });
    }

    public event Action? PlaybackStarted;
    public event Action? PlaybackStopped;

    private Project Project => _projects.Project;

    public Track? CurrentTrack { get; private set; }
    public SectionRegion? CurrentSection { get; private set; }
    public MusicalKey Key => Project?.Key ?? MusicalKey.CMajor;

    /// <summary>The song's chord slots, in song ticks.</summary>
    public IReadOnlyList<HarmonicSlot> ChordProgression => Project?.Chords.Slots ?? [];

    public IReadOnlyList<Track> Tracks => Project?.Tracks ?? [];
    public IReadOnlyList<SectionRegion> Sections => Project?.Structure.Sections ?? [];

    /// <summary>The pattern of the selected track in the selected section, if it has one.</summary>
    public ITrackPattern? CurrentData => FindPlacement(CurrentSection, CurrentTrack)?.Pattern;

    public IReadOnlyList<NoteEvent> GhostNotes => _currentGhostNotes;

    /// <summary>Song tick of the arrangement views' cursor, where a full-song play starts.</summary>
    public long ArrangementCursorTick { get; set; }

    public bool IsPlaying => _sequencer.IsPlaying;

    /// <summary>Song tick being played, or -1 when stopped.</summary>
    public long AbsolutePlayheadTick => IsPlaying ? _sequencer.Clock.CurrentTick : -1;

    /// <summary>Tick being played relative to the section playback started in.</summary>
    public long RelativePlayheadTick => AbsolutePlayheadTick - _playSectionStart;

    public long SectionStartTick(SectionRegion section) => Project.SectionStartTick(section);

    /// <summary>The placement the track (a layer: its source) has at the section's start.</summary>
    public PatternPlacement? FindPlacement(SectionRegion? section, Track? track)
    {
        if (section is null || track is null || Project is null) return null;
        if (track.Derivation is LayerDerivation layer
            && Project.Tracks.FirstOrDefault(t => t.Id == layer.SourceTrackId) is { } source)
            track = source;
        return track.GetPlacementAt(SectionStartTick(section));
    }

    /// <summary>The track's pattern in the section, created and placed when it has none yet.</summary>
    public Task<ITrackPattern?> ResolveForEditing(SectionRegion? section, Track? track)
    {
        if (section is null || track is null || Project is null)
            return Task.FromResult<ITrackPattern?>(null);
        return Task.FromResult<ITrackPattern?>(Project.GetOrCreateData(section, track));
    }

    public void SelectTrack(Track track)
    {
        CurrentTrack = track;
        RefreshGhostNotes();
        PublishTrackChanged(track, CurrentSection, CurrentData);
    }

    public void SelectSection(SectionRegion section)
    {
        CurrentSection = section;
        RefreshGhostNotes();
        _bus.Publish(new SectionChangedMessage(section, CurrentTrack, BuildContext(CurrentTrack, section, CurrentData)));
    }

    public void OpenEditor(SectionRegion region, Track track)
    {
        CurrentSection = region;
        CurrentTrack = track;
        RefreshGhostNotes();
        PublishTrackChanged(track, region, CurrentData);
    }

    /// <summary>Opens a clip of the free-form arrangement; its section is the one it starts in.</summary>
    public void OpenEditorForPlacement(Track track, PatternPlacement placement)
    {
        CurrentTrack = track;
        CurrentSection = Project.Structure.SectionAt(placement.StartTick) ?? CurrentSection;
        RefreshGhostNotes();
        PublishTrackChanged(track, CurrentSection, placement.Pattern);
    }

    /// <summary>Announces the current selection again, so views that just subscribed load it.</summary>
    public void PublishCurrentState()
    {
        if (CurrentTrack is { } track)
            PublishTrackChanged(track, CurrentSection, CurrentData);
        else if (CurrentSection is { } section)
            _bus.Publish(new SectionChangedMessage(section, null, BuildContext(null, section, null)));
    }

    public void ChangeKey(MusicalKey key)
    {
        Project.Key = key;
        _bus.Publish(new MusicalKeyChangedMessage(key));
        NotifyGhostNotesChanged();
    }

    public void ChangeChordComplexity(ChordComplexity complexity)
    {
        Project.ChordComplexity = complexity;
        _bus.Publish(new ChordComplexityChangedMessage(complexity));
    }

    public void NotifyTrackContentChanged(Track track) =>
        _bus.Publish(new TrackContentChangedMessage(track));

    /// <summary>The selected pattern was swapped for another object: every view rebinds.</summary>
    public void NotifyPatternContentReplaced() => PublishCurrentState();

    public void NotifyGhostNotesChanged()
    {
        RefreshGhostNotes();
        _bus.Publish(new GhostNotesChangedMessage(_currentGhostNotes));
    }

    /// <summary>Sets where the selected track's ghost notes come from; null is the harmony chords.</summary>
    public void SetGhostNoteSource(string? sourceTrackId)
    {
        if (CurrentTrack is null) return;
        CurrentTrack.GhostNoteSourceTrackId = sourceTrackId;
        NotifyGhostNotesChanged();
    }

    public void Play(double bpm, LoopRegion? loop, long fromTick)
    {
        _playSectionStart = CurrentSection is { } section ? SectionStartTick(section) : 0;
        _sequencer.Bpm = bpm;
        _sequencer.Loop = loop is { } l
            ? new LoopRegion(l.StartTick + _playSectionStart, l.EndTick + _playSectionStart)
            : null;
        _sequencer.SetSections(Project.BuildSectionLayout());
        _sequencer.Play(_playSectionStart + fromTick);
        RaiseOnUiThread(PlaybackStarted);
    }

    /// <summary>Plays the next <see cref="Play"/> from <paramref name="source"/> instead of the arrangement.</summary>
    public void PlayFrom(IPatternSource source) => _sequencer.PatternSource = source;

    public void Stop()
    {
        _sequencer.Stop();
        _sequencer.PatternSource = null;
        _sequencer.Loop = null;
        RaiseOnUiThread(PlaybackStopped);
    }

    private void SelectFallbackTrack()
    {
        CurrentTrack = Project.Tracks.FirstOrDefault();
        RefreshGhostNotes();
        PublishCurrentState();
    }

    private void PublishTrackChanged(Track track, SectionRegion? section, ITrackPattern? pattern) =>
        _bus.Publish(new TrackChangedMessage(track, section, BuildContext(track, section, pattern)));

    private EditorContext BuildContext(Track? track, SectionRegion? section, ITrackPattern? pattern) => new(
        pattern,
        track?.Type ?? TrackType.Melodic,
        track?.InstrumentId ?? "",
        track?.NativeTrackId ?? 0,
        Key,
        section?.Name ?? "",
        track?.Name ?? "",
        GridExtent.Unbounded,
        _currentGhostNotes);

    private void RefreshGhostNotes() =>
        _currentGhostNotes = Project is null ? [] : _ghostNotes.Compute(Project, CurrentTrack, CurrentSection);

    private static void RaiseOnUiThread(Action? handler)
    {
        if (handler is null) return;
        if (Dispatcher.UIThread.CheckAccess()) handler();
        else Dispatcher.UIThread.Post(handler);
    }
}
