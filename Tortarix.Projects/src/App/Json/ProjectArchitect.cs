using Tortarix;
using Tortarix.Genre;
using Tortarix.Genre.Model;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Model;

namespace App.Json;

internal static class ProjectMapper
{
    /// <summary>
    /// Extracts a project document from a live <see cref="Project"/>.
    /// </summary>
    public static ProjectDocument ToDocument(Project project)
    {
        // Each snapshot pairs the track record, with its extracted parameters, with the track's
        // effect data; the list follows project.Tracks order, which ToProject relies on to match
        // parameters back by index.
        var tracks = project.Tracks
            .Select(track => new TrackSnapshot(
                TrackMapper.CreateRecord(track, ParameterMapper.Extract(track)),
                EffectChainMapper.ToDto(track)))
            .ToList();

        var projectDto = new ProjectDto();
        // The DTO slots form a fixed mapping that ToProject reads back: description holds the key
        // text, beats the next track number, Tags the enabled effects, Tracks the master chain and
        // Comment the sidechain source id.
        projectDto.SetName(project.Name);
        projectDto.SetTempo(project.Bpm);
        projectDto.SetDescription(project.Key.ToString());
        projectDto.Genre = project.Genre?.Name;
        projectDto.SetBeats(project.NextTrackNumber);
        // An empty effect list is written as null; on load, null and empty both add nothing.
        projectDto.Tags = project.EnabledEffects.Count > 0
            ? [.. project.EnabledEffects]
            : null;
        projectDto.Tracks = EffectChainMapper.ToDto(project.MasterEffects.Chain);
        projectDto.Comment = project.MasterEffects.SidechainSourceTrackId;
        // Simple is written as null and any other complexity as its integer value, so a null seed
        // loads back as Simple.
        projectDto.SetSeed(project.ChordComplexity == ChordComplexity.Simple
            ? null
            : (int)project.ChordComplexity);
        projectDto.Instruments = project.Tracks.Select(t => t.Id).ToList();
        projectDto.Metadata = ProjectPropertyMapper.ReadProperties(project);
        projectDto.SetVersion(2);

        // Sections are stored in Voices as name, role text, bar length and id; a project with no
        // sections writes null.
        var pattern = new PatternRecord
        {
            Voices = project.Structure.Sections.Count > 0
                ? [.. project.Structure.Sections.Select(s =>
                    new NamedItemDto(s.Name, s.Role.ToString(), s.LengthBars, s.Id))]
                : null,
            Events = ChordFactory.ToDto((IReadOnlyList<HarmonicSlot>)project.Chords.Slots)
        };

        var document = new ProjectDocument
        {
            Project = projectDto,
            Pattern = pattern
        };
        document.SetTracks(tracks);
        return document;
    }

    /// <summary>
    /// Builds a new <see cref="Project"/> from a project document.
    /// </summary>
    public static Project ToProject(ProjectDocument document, GenreProfileLibrary genreLibrary)
    {
        var p = document.Project;

        // When parsing yields null, the key falls back to C major.
        var key = MusicalKey.Parse(p.GetDescription()) ?? MusicalKey.CMajor;

        var genre = p.Genre is not null
            ? genreLibrary.FindByName(p.Genre)
            : null;

        var project = new Project
        {
            Name = p.GetName(),
            Bpm = p.GetTempo(),
            Key = key,
            Genre = genre,
            NextTrackNumber = p.GetBeats()
        };

        int? complexity = p.GetSeed();
        project.ChordComplexity = complexity
            .HasValue
            ? (ChordComplexity)complexity.Value
            : ChordComplexity.Simple;

        if (p.Tags is { Count: > 0 })
            project.EnabledEffects.AddRange(p.Tags);

        EffectChainMapper.Apply(p.Tracks, project.MasterEffects.Chain);

        project.MasterEffects.SidechainSourceTrackId = p.Comment;

        if (p.Metadata is { Count: > 0 })
            ProjectPropertyMapper.ApplyProperties(project, p.Metadata);

        // Tracks are appended in document order, which the parameter loop at the end depends on.
        foreach (var t in document.GetTracks())
            project.Tracks.Add(TrackMapper.CreateTrack(t.TrackData));

        foreach (var s in document.Pattern.Voices ?? [])
        {
            // Role text that names no SectionRole, including null, becomes Intro; a missing id
            // gets a fresh GUID so every section has one.
            var role = Enum.TryParse<SectionRole>(s.GetPath(), out var r) ? r : SectionRole.Intro;
            var section = new SectionRegion(s.GetName(), role, s.GetIndex())
            {
                Id = s.Identifier ?? Guid.NewGuid().ToString()
            };
            project.Structure.Sections.Add(section);
        }

        ChordFactory.Apply(document.Pattern.Events, project);

        // Pairs project.Tracks[i] with the i-th snapshot, which holds only if the project had no
        // tracks before the loop above; parameters are applied after every track exists.
        for (int i = 0; i < document.GetTracks().Count; i++)
            ParameterMapper.Apply(project.Tracks[i], document.GetTracks()[i].TrackData, document.GetTracks()[i].Effects);

        return project;
    }
}

/// <summary>Reads and applies the track property bag as name/value pairs.</summary>
internal static class TrackPropertyMapper
{
    /// <summary>
    /// Returns null when the bag is absent or empty, or when none of the three known properties has
    /// a usable value; empty sidechain or destination strings are left out.
    /// </summary>
    internal static Dictionary<string, string>? ReadProperties(Track track)
    {
        var bag = track.PropertiesOrNull;
        if (bag is null || bag.IsEmpty)
            return null;

        var result = new Dictionary<string, string>();

        if (bag.TryGet(TrackProperties.ArticulationFamily, out ArticulationFamily family))
            result[TrackProperties.ArticulationFamily.Name] = family.ToString();

        if (bag.TryGet(TrackProperties.SidechainSource, out string? src) && !string.IsNullOrEmpty(src))
            result[TrackProperties.SidechainSource.Name] = src;

        if (bag.TryGet(TrackProperties.GeneratedMidiDestination, out string? dest) && !string.IsNullOrEmpty(dest))
            result[TrackProperties.GeneratedMidiDestination.Name] = dest;

        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Null or empty input leaves the track unchanged; unknown keys are ignored, and family text
    /// that is not an ArticulationFamily name is skipped rather than failing.
    /// </summary>
    internal static void ApplyProperties(
        Track track,
        Dictionary<string, string>? properties)
    {
        if (properties is null || properties.Count == 0)
            return;

        if (properties.TryGetValue(TrackProperties.ArticulationFamily.Name, out string? familyStr)
            && Enum.TryParse<ArticulationFamily>(familyStr, out var family))
        {
            track.Properties.Set(TrackProperties.ArticulationFamily, family);
        }

        if (properties.TryGetValue(TrackProperties.SidechainSource.Name, out string? src)
            && !string.IsNullOrEmpty(src))
        {
            track.Properties.Set(TrackProperties.SidechainSource, src);
        }

        if (properties.TryGetValue(TrackProperties.GeneratedMidiDestination.Name, out string? dest)
            && !string.IsNullOrEmpty(dest))
        {
            track.Properties.Set(TrackProperties.GeneratedMidiDestination, dest);
        }
    }
}

/// <summary>Reads and applies the project property bag as name/value pairs.</summary>
internal static class ProjectPropertyMapper
{
    /// <summary>
    /// Only the arrangement seed is written, as decimal text, so 42 becomes "42"; a bag without a
    /// seed yields null.
    /// </summary>
    internal static Dictionary<string, string>? ReadProperties(Project project)
    {
        ProjectPropertyBag? bag = project.PropertiesOrNull;
        if (bag is null || bag.IsEmpty)
            return null;

        var result = new Dictionary<string, string>();

        if (bag.TryGet(ProjectProperties.ArrangementSeed, out int seed))
            result[ProjectProperties.ArrangementSeed.Name] = seed.ToString();

        return result.Count > 0 ? result : null;
    }

    internal static void ApplyProperties(Project project, Dictionary<string, string>? properties)
    {
        if (properties is null || properties.Count == 0)
            return;

        // Text that int.TryParse rejects leaves the seed unset instead of throwing.
        if (properties.TryGetValue(ProjectProperties.ArrangementSeed.Name, out string? seedStr)
            && int.TryParse(seedStr, out int seed))
        {
            project.Properties.Set(ProjectProperties.ArrangementSeed, seed);
        }
    }
}
