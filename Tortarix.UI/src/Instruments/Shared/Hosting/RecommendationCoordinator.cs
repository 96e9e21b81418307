using System.Collections.Immutable;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Projects;
using Tortarix.Projects.Recommendations;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Instruments.Piano;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// Feeds the recommendation service and its views. The flow pad gets the engine, the traits of
/// the selected track's instrument family and the context of the selection (key, section, chords,
/// genre, last note and chord, insert cursor). The piano roll's candidate mode shows the notes the
/// service rates well for the insert cursor, with the suggested length (and a rest when one is
/// due); clicking a candidate writes it, and each written note moves the suggestions on.
/// </summary>
internal sealed class RecommendationCoordinator
{
    private readonly PianoEditor _piano;
    private readonly TheoryPanel _theory;
    private readonly EditorServices _services;
    private readonly CompositionService _composition;
    private readonly ProjectService _projects;
    private readonly EditorVisuals _visuals;
    private readonly IInstrumentLibrary _library;
    private long? _suggestedDuration;
    private long? _restDuration;

    public RecommendationCoordinator(
        PianoEditor piano,
        TheoryPanel theory,
        EditorServices services,
        CompositionService composition,
        ProjectService projects,
        EditorVisuals visuals,
        IInstrumentLibrary library,
        IMessageBus bus)
    {
        _piano = piano;
        _theory = theory;
        _services = services;
        _composition = composition;
        _projects = projects;
        _visuals = visuals;
        _library = library;

        theory.FlowPad.Engine = new RecommendationEngine();
        piano.CandidateModeChanged += _ => UpdateSuggestedDuration();
        piano.NoteGrid.CandidateCommitted += Commit;
        bus.Subscribe<TrackChangedMessage>(msg =>
        {
            UpdateFlowPadRecommender(msg.Track);
            UpdateFlowPadContext();
            ClearCandidates();
        });
        bus.Subscribe<SectionChangedMessage>(_ =>
        {
            UpdateFlowPadContext();
            ClearCandidates();
        });
        bus.Subscribe<HarmonicProgressionChangedMessage>(_ => UpdateFlowPadContext());
    }

    /// <summary>The editor the suggestions are for: the bound melodic editor, else the piano roll.</summary>
    private IMelodicEditor Editor => _theory.ActiveEditor ?? _piano;

    /// <summary>The instrument family's traits for the pad and the note ratings (piano when the track has no instrument yet).</summary>
    public void UpdateFlowPadRecommender(Track? track)
    {
        var family = track?.InstrumentId is { Length: > 0 } id
            ? _library.GetAll().FirstOrDefault(i => i.Id == id)?.MidiFamily
            : null;
        // Percussion has no traits: the pad then rates chords by the key alone.
        var traits = family is { } f ? InstrumentTraits.ForFamily(f) : InstrumentTraits.Piano;
        _theory.FlowPad.Traits = traits;
        _services.Recommendations.UpdateInstrumentTraits(traits ?? InstrumentTraits.Piano);
    }

    /// <summary>A new genre changes the ratings, the pad and the grid's genre guides.</summary>
    public void WireGenreInvalidation(IMessageBus bus) => bus.Subscribe<GenreChangedMessage>(_ =>
    {
        UpdateFlowPadContext();
        UpdateSuggestedDuration();
        _visuals.Refresh();
    });

    /// <summary>Asks the service for the next note's length (and a due rest) at the editor's insert cursor.</summary>
    public void UpdateSuggestedDuration()
    {
        var editor = Editor;
        var recommendations = _services.Recommendations;
        var suggestion = recommendations.ComputeSuggestion(editor.InsertCursorTick, editor.DrawDuration);
        var ratings = recommendations.DurationRatings;
        // The suggestion is a slot of the duration panel, which lists the ratings in reverse.
        _suggestedDuration = suggestion.SuggestedIndex is { } slot && ratings is { } list && slot >= 0 && slot < list.Count
            ? list[list.Count - 1 - slot].DurationTicks
            : null;
        _restDuration = suggestion.RestDuration;
        RefreshCandidates();
    }

    public void UpdateFlowPadContext()
    {
        var track = _composition.CurrentTrack;
        var recommendations = _services.Recommendations;
        _theory.FlowPad.Context = track is null ? null : new RecommendationContext
        {
            Key = _composition.Key,
            Track = track,
            Role = _composition.CurrentSection?.Role ?? default,
            TrackPattern = _composition.CurrentData,
            LastNote = recommendations.LastNotePitch,
            LastChord = recommendations.LastChord,
            Genre = _services.Genre.ActiveGenre,
            MelodyRatingTable = recommendations.RatingTable,
            ChordTransitions = recommendations.Transitions,
            HarmonicProgression = _services.ChordStrip.SectionProgression,
            CursorTick = Editor.InsertCursorTick,
            ChordComplexity = _projects.Project.ChordComplexity,
        };
    }

    /// <summary>A written note becomes the service's last note; the suggestions move on from it.</summary>
    public void OnNoteAdded(NoteEvent note)
    {
        _services.Recommendations.UpdateLastNote(note.Note.Pitch, note.MidiNote, note.DurationTicks, note.StartTick);
        UpdateFlowPadContext();
        UpdateSuggestedDuration();
    }

    private void RefreshCandidates()
    {
        var grid = _piano.NoteGrid;
        var ratings = _services.Recommendations.MelodyRatings;
        if (!_piano.CandidateModeEnabled || _piano.Pattern is null || ratings is null)
        {
            ClearCandidates();
            return;
        }

        long tick = _piano.InsertCursorTick;
        long duration = _suggestedDuration ?? _piano.DrawDuration;
        int last = _services.Recommendations.LastMidiNote;
        int anchor = last >= 0 ? last : (_piano.CurrentOctave + 1) * 12;
        var (low, high) = _piano.Grid.PlayableRange;
        var chord = _services.Recommendations.GetHarmonicChordAt(tick);
        var candidates = ImmutableArray.CreateBuilder<MelodyCandidate>();
        foreach (var (pitch, rating) in ratings)
        {
            if (rating == SuggestionRating.Poor) continue;
            // The pitch class's note nearest the last one (within a tritone), inside the playable range.
            int midi = anchor + ((int)pitch - anchor % 12 + 18) % 12 - 6;
            if (low >= 0) midi = Math.Clamp(midi, low, high);
            string? label = chord is not null && chord.PitchClasses().Contains(pitch) ? "chord tone" : null;
            candidates.Add(new MelodyCandidate(midi, tick, duration, rating, label, IsRestHint: false));
        }
        if (_restDuration is { } rest)
            candidates.Add(new MelodyCandidate(anchor, tick, rest, SuggestionRating.Good, "rest", IsRestHint: true));
        grid.Candidates = candidates.ToImmutable();
        grid.InvalidateVisual();
    }

    private void ClearCandidates()
    {
        if (_piano.NoteGrid.Candidates.IsDefaultOrEmpty) return;
        _piano.NoteGrid.Candidates = [];
        _piano.NoteGrid.InvalidateVisual();
    }

    private void Commit(MelodyCandidate candidate)
    {
        if (candidate.IsRestHint)
        {
            _piano.SkipDuration(candidate.DurationTicks);
            _services.Recommendations.OnRestInserted(candidate.StartTick + candidate.DurationTicks);
            UpdateSuggestedDuration();
            return;
        }

        // The piano roll reports the note (NoteAdded), which moves the suggestions on through the binder.
        _piano.AddNote(new NoteEvent(Note.FromMidi(candidate.MidiNote), candidate.StartTick, candidate.DurationTicks));
        if (_composition.CurrentTrack is { IsReadOnly: false } track) _composition.NotifyTrackContentChanged(track);
    }
}
