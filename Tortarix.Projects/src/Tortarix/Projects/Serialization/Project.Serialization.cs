/*
 * Lays out a project as separate JSON entries in an archive: metadata, timeline, and per track a
 * track file plus an optional effects file, both named by track id. Read walks the metadata's
 * track order to find track entries. A track entry whose id is absent from that order is never
 * loaded, and an ordered id with no entry is skipped. Both directions use the shared default
 * options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Tortarix.Projects.Serialization.Effects;
using Tortarix.Projects.Serialization.Instruments;
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Guitar;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Projects.Serialization;

// ---------------------------------------------------------------------------
// ArchiveDocumentSerializer
//
// Converts the reconciled ProjectDocument to and from the JSON archive
// structure written to / read from disk.
// ---------------------------------------------------------------------------

internal static class ArchiveDocumentSerializer
{
    public static ProjectArchive Write(ProjectDocument document)
    {
        JsonSerializerOptions opts = SerializationOptions.Default;

        // Version 2 is stamped on every archive written here; Read does not inspect it.
        var archive = new ProjectArchive { Version = 2 };
        archive.SetFile("project.json", JsonSerializer.Serialize(document.Meta, opts));
        archive.SetFile("timeline.json", JsonSerializer.Serialize(document.Timeline, opts));

        foreach (TrackDocument td in document.Tracks)
        {
            archive.SetFile($"tracks/{td.File.Id}.json", JsonSerializer.Serialize(td.File, opts));
            // A track without effects gets no effects entry; Read turns the missing entry back
            // into null.
            if (td.Effects is not null)
                archive.SetFile($"effects/{td.File.Id}.json", JsonSerializer.Serialize(td.Effects, opts));
        }

        return archive;
    }

    public static ProjectDocument Read(ProjectArchive archive)
    {
        JsonSerializerOptions opts = SerializationOptions.Default;

        // project.json has no fallback: if GetFile returns null, Deserialize throws
        // ArgumentNullException.
        ProjectMetaDto meta = JsonSerializer.Deserialize<ProjectMetaDto>(
            archive.GetFile("project.json"), opts)!;
        string? timelineJson = archive.GetFile("timeline.json");
        // A missing timeline entry yields an empty TimelineDto rather than failing.
        TimelineDto timeline = timelineJson is not null
            ? JsonSerializer.Deserialize<TimelineDto>(timelineJson, opts)!
            : new TimelineDto();

        var tracks = new List<TrackDocument>();
        foreach (string id in meta.TrackOrder ?? new List<string>())
        {
            string? fileJson = archive.GetFile($"tracks/{id}.json");
            if (fileJson is null) continue;

            TrackFileDto file = JsonSerializer.Deserialize<TrackFileDto>(fileJson, opts)!;

            string? effectsJson = archive.GetFile($"effects/{id}.json");
            TrackEffectsFileDto? effectsFile = effectsJson is not null
                ? JsonSerializer.Deserialize<TrackEffectsFileDto>(effectsJson, opts)
                : null;

            tracks.Add(new TrackDocument(file, effectsFile));
        }

        return new ProjectDocument { Meta = meta, Timeline = timeline, Tracks = tracks };
    }
}
