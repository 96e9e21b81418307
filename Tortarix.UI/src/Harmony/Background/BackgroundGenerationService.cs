using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Background;
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Harmony.Background;

/// <summary>
/// The "Background" method: a sustained pad over the open section's chords that keeps clear of a
/// direction track (the melody) and follows the density of a movement track (the groove).
/// </summary>
internal sealed class BackgroundGenerationService
{
    private readonly CompositionService _composition;
    private readonly ProjectService _projects;
    private readonly HarmonicChordStripService _chordStrip;

    public BackgroundGenerationService(CompositionService composition, ProjectService projects, HarmonicChordStripService chordStrip)
    {
        _composition = composition;
        _projects = projects;
        _chordStrip = chordStrip;
    }

    /// <summary>The other tracks of the open section, with their notes there, as direction/movement choices.</summary>
    public IReadOnlyList<TrackLayerCandidate> CollectCandidates()
    {
        return [.. _composition.Tracks
            .Where(t => !ReferenceEquals(t, _composition.CurrentTrack))
            .Select(t => new TrackLayerCandidate(t.Id, t.Name, t.Type, NotesOf(t)))];
    }

    /// <summary>Replaces the editor's notes with the pad; a null track id leaves that layer out.</summary>
    public void GenerateBackground(IMelodicEditor editor, string? directionTrackId, string? movementTrackId)
    {
        var pattern = editor.Pattern;
        if (pattern is null) return;

        var notes = new BackgroundGenerator(new BackgroundOptions
        {
            LengthTicks = pattern.LengthTicks,
            Chords = _chordStrip.SectionProgression,
            Key = editor.CurrentKey,
            Genre = _projects.Project.Genre ?? GenreProfile.Neutral,
            Layers = new LayerContext
            {
                DirectionNotes = NotesOf(TrackById(directionTrackId)),
                MovementNotes = NotesOf(TrackById(movementTrackId)),
            },
        }).Generate(Random.Shared);

        editor.ReplaceNotesFrom(0, notes);
    }

    private Track? TrackById(string? id) =>
        id is null ? null : _composition.Tracks.FirstOrDefault(t => t.Id == id);

    private IReadOnlyList<NoteEvent> NotesOf(Track? track) =>
        (_composition.FindPlacement(_composition.CurrentSection, track)?.Pattern as Pattern)?.Events ?? [];
}
