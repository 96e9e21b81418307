using Tortarix.Genre;
using Tortarix.Genre.Model;
using Tortarix.Projects.Serialization.Effects;
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using System.Linq;

namespace Tortarix.Projects.Serialization;

internal sealed record ProjectDocument
{
    public required ProjectMetaDto Meta { get; init; }
    public required TimelineDto Timeline { get; init; }
    /// <summary>
    /// Order matters: ToProject matches tracks to their documents by index.
    /// </summary>
    public List<TrackDocument> Tracks { get; init; } = new();
}

/// <summary>
/// Effects is null when none of the track's placements has effects, overrides or automation.
/// </summary>
internal sealed record TrackDocument(TrackFileDto File, TrackEffectsFileDto? Effects);

internal static class ProjectMapper
{
    public static ProjectDocument ToDocument(Project project)
    {
        var tracks = project.Tracks.Select(track =>
        {
            var placementMap = PlacementSerializer.BuildPlacementMap(track);
            var trackFile = TrackFileSerializer.ToDto(track, placementMap);
            var effectsFile = EffectSerializer.BuildTrackEffectsFile(track);
            return new TrackDocument(trackFile, effectsFile);
        }).ToList();

        var meta = new ProjectMetaDto
        {
            Name = project.Name,
            Bpm = project.Bpm,
            KeyName = project.Key.ToString(),
            GenreName = project.Genre?.Name,
            NextTrackNumber = project.NextTrackNumber,
            EnabledEffects = project.EnabledEffects.Count > 0 ? project.EnabledEffects.ToList() : null,
            MasterEffects = EffectSerializer.SerializeChain(project.MasterEffects.Chain),
            MasterSidechainSourceTrackId = project.MasterEffects.SidechainSourceTrackId,
            ChordComplexity = project.ChordComplexity == ChordComplexity.Triads
                ? null
                : (int)project.ChordComplexity,
            TrackOrder = project.Tracks.Select(t => t.Id).ToList(),
            Properties = ProjectPropertiesSerializer.Save(project),
            Version = 2
        };

        var timeline = new TimelineDto
        {
            Sections = project.Structure.Sections.Count > 0
                ? project.Structure.Sections
                    .Select(s => new SectionDto(s.Name, s.Role.ToString(), s.LengthBars, s.Id)).ToList()
                : null,
            Chords = ChordSerializer.SerializeSlots(project.Chords.Slots)
        };

        return new ProjectDocument {Meta = meta, Timeline = timeline, Tracks = tracks};
    }

    public static Project ToProject(ProjectDocument document, GenreProfileLibrary genreLibrary)
    {
        var meta = document.Meta;
        // A key name that Parse cannot turn into a key falls back to C major.
        var key = MusicalKey.Parse(meta.KeyName) ?? MusicalKey.CMajor;

        // The library is queried only when a genre name was saved.
        GenreProfile? genre = meta.GenreName is not null ? genreLibrary.FindByName(meta.GenreName) : null;

        var project = new Project
        {
            Name = meta.Name,
            Bpm = meta.Bpm,
            Key = key,
            Genre = genre,
            NextTrackNumber = meta.NextTrackNumber,
            ChordComplexity = meta.ChordComplexity is { } c ? (ChordComplexity)c : ChordComplexity.Triads
        };

        // Enabled effects are appended to the project's existing list.
        if (meta.EnabledEffects is {Count: > 0})
            project.EnabledEffects.AddRange(meta.EnabledEffects);

        EffectSerializer.DeserializeChain(meta.MasterEffects, project.MasterEffects.Chain);
        project.MasterEffects.SidechainSourceTrackId = meta.MasterSidechainSourceTrackId;

        ProjectPropertiesSerializer.Load(project, meta.Properties);

        foreach (var trackDoc in document.Tracks)
            project.Tracks.Add(TrackFileSerializer.ToTrack(trackDoc.File));

        foreach (var s in document.Timeline.Sections ?? [])
        {
            // An unknown role becomes Verse. A section saved without an Id gets a new Guid, so its
            // Id changes on every load.
            var role = Enum.TryParse<SectionRole>(s.Role, out var parsed) ? parsed : SectionRole.Verse;
            var region = new SectionRegion(s.Name, role, s.LengthBars) {Id = s.Id ?? Guid.NewGuid().ToString()};
            project.Structure.Sections.Add(region);
        }

        ChordSerializer.LoadSlots(document.Timeline.Chords, project);

        // Placements are filled in a second pass, after all tracks, sections and chords exist.
        for (var i = 0; i < document.Tracks.Count; i++)
        {
            var track = project.Tracks[i];
            var trackDoc = document.Tracks[i];
            PlacementSerializer.Populate(track, trackDoc.File, trackDoc.Effects);
        }

        return project;
    }
}
