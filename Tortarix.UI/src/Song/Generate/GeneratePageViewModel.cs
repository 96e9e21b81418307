using Tortarix.Core;
using Tortarix.Generative.Arrangement;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Arrangement;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Playback.Engine;

namespace Tortarix.UI.Song.Generate;

/// <summary>
/// The Generate tab: which track plays each layer, the arrange options, and the draft of the
/// current section, which can be regenerated per layer, auditioned in place of the section's
/// patterns and applied to them. A track plays at most one layer, since the audition looks staged
/// patterns up by track.
/// </summary>
internal sealed class GeneratePageViewModel : ViewModelBase, IMessageReceiver
{
    private readonly ArrangeService _arrange;
    private readonly SongArrangementService _arrangement;
    private readonly CompositionService _composition;
    private readonly TransportService _transport;
    private readonly Random _random = new();
    private ArrangeSelection _selection = new(null, null, null, null);
    private ArrangeOptions _options = new();
    private ArrangeDraft _draft = ArrangeDraft.Empty;
    private ArrangementPlan _plan = ArrangementPlan.Empty;
    private string _status = "";
    private bool _auditioning;
    private SectionRegion? _draftSection;

    public GeneratePageViewModel(ArrangeService arrange, SongArrangementService arrangement, CompositionService composition, TransportService transport)
    {
        _arrange = arrange;
        _arrangement = arrangement;
        _composition = composition;
        _transport = transport;
        composition.PlaybackStopped += () => Auditioning = false;
    }

    public ArrangeSelection Selection { get => _selection; private set => Set(ref _selection, value); }
    public ArrangeOptions Options { get => _options; set => Set(ref _options, value); }
    public ArrangeDraft Draft { get => _draft; private set => Set(ref _draft, value); }

    /// <summary>The song's arrangement plan, one entry per section.</summary>
    public ArrangementPlan Plan { get => _plan; private set => Set(ref _plan, value); }

    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool Auditioning { get => _auditioning; private set => Set(ref _auditioning, value); }

    public SectionRegion? Section => _composition.CurrentSection;
    public IReadOnlyList<SectionRegion> Sections => _composition.Sections;
    public bool HasChordProgression => _arrange.HasChordProgression;

    public IReadOnlyList<Track> TracksFor(ArrangeLayer layer) => _arrange.TracksFor(layer);

    public void Receive(IMessageBus bus)
    {
        bus.Subscribe<ProjectLoadedMessage>(_ => Reset());
        bus.Subscribe<SectionListChangedMessage>(_ => Refresh());
        bus.Subscribe<TrackListChangedMessage>(_ => Refresh());
        bus.Subscribe<SectionChangedMessage>(_ => Refresh());
        bus.Subscribe<GenreChangedMessage>(_ => Refresh());
        Reset();
    }

    /// <summary>Assigns a track to a layer (null leaves the layer out); refused when another layer already has it.</summary>
    public bool SetTrack(ArrangeLayer layer, string? trackId)
    {
        foreach (var other in Enum.GetValues<ArrangeLayer>())
        {
            if (trackId is null || other == layer || Selection.TrackFor(other) != trackId) continue;
            var name = _composition.Tracks.FirstOrDefault(t => t.Id == trackId)?.Name ?? "That track";
            Status = $"{name} already plays the {other} layer";
            return false;
        }
        Selection = layer switch
        {
            ArrangeLayer.Melody => Selection with { MelodyTrackId = trackId },
            ArrangeLayer.Bass => Selection with { BassTrackId = trackId },
            ArrangeLayer.Groove => Selection with { GrooveTrackId = trackId },
            _ => Selection with { BackgroundTrackId = trackId },
        };
        // Carries the staged layer over to the new track, or drops it when the layer is left out.
        if (Draft.Layers.Count > 0) Draft = _arrange.Generate(Selection, Options, Draft, new HashSet<ArrangeLayer>(), _random);
        return true;
    }

    /// <summary>Adds a track suited to the layer and assigns it.</summary>
    public Track CreateTrack(ArrangeLayer layer)
    {
        var track = _arrange.CreateTrack(layer);
        SetTrack(layer, track.Id);
        return track;
    }

    /// <summary>Drafts the given layers again (all assigned layers when none are given) for the current section.</summary>
    public void Generate(params ArrangeLayer[] layers)
    {
        StopAudition();
        if (!_arrange.HasChordProgression)
        {
            Status = "Add chords to the song first";
            return;
        }
        var regenerate = (layers.Length > 0 ? layers : Enum.GetValues<ArrangeLayer>()).ToHashSet();
        Draft = _arrange.Generate(Selection, Options, Draft, regenerate, _random);
        _draftSection = Section;
        Status = Draft.Layers.Count == 0 ? "Choose a track for a layer first" : $"Drafted {Section?.Name}";
    }

    /// <summary>Plays the current section looped with the draft in place of its patterns, or stops.</summary>
    public void ToggleAudition()
    {
        if (_transport.IsPlaying)
        {
            _transport.Stop();
            return;
        }
        if (Section is not { } section || Draft.Layers.Count == 0) return;
        // The source swaps only placements starting at the section start, so each staged track
        // needs its own pattern there first.
        _arrange.EnsureSectionPatterns(Draft);
        var source = new DraftPatternSource(Draft, _composition.SectionStartTick(section));
        var tracks = _composition.Tracks.Where(t => source.TrackIds.Contains(t.Id)).ToList();
        _transport.ToggleDraftAudition(source, tracks, section.LengthTicks);
        Auditioning = _transport.IsPlaying;
    }

    /// <summary>Writes the draft into the section's patterns (through the editor when it has one open).</summary>
    public void Apply(IMelodicEditor? activeEditor)
    {
        StopAudition();
        if (Draft.Layers.Count == 0) return;
        _arrange.Apply(Draft, activeEditor);
        foreach (var layer in Draft.Layers.Values)
            if (_composition.Tracks.FirstOrDefault(t => t.Id == layer.TrackId) is { } track)
                _composition.NotifyTrackContentChanged(track);
        _composition.NotifyPatternContentReplaced();
        Status = $"Applied to {Section?.Name}";
        Draft = ArrangeDraft.Empty;
    }

    private void StopAudition()
    {
        if (Auditioning && _transport.IsPlaying) _transport.Stop();
    }

    /// <summary>A new project: suggested tracks, a fresh draft and plan.</summary>
    private void Reset()
    {
        Selection = new ArrangeSelection(null, null, null, null);
        foreach (var layer in Enum.GetValues<ArrangeLayer>())
            SetTrack(layer, _arrange.SuggestForLayer(layer));
        Draft = ArrangeDraft.Empty;
        Status = "";
        Refresh();
    }

    /// <summary>Drops choices of tracks that are gone and reads the plan again.</summary>
    private void Refresh()
    {
        foreach (var layer in Enum.GetValues<ArrangeLayer>())
            if (Selection.TrackFor(layer) is { } id && _composition.Tracks.All(t => t.Id != id))
                SetTrack(layer, null);
        // A draft belongs to the section it was made for.
        if (_draftSection != Section) Draft = ArrangeDraft.Empty;
        Plan = _composition.Sections.Count > 0 ? _arrangement.Build() : ArrangementPlan.Empty;
        OnPropertyChanged(nameof(Section));
    }
}
