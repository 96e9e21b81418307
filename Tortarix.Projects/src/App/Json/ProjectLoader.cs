/*
 * Packs a ProjectDocument into a ProjectArchive of separate JSON files and unpacks it again, and
 * maps chord-track slots to and from NoteSpan records. ToArchive writes a header file and a mixer
 * file, then for each track a data file plus an effects file when the track has effects. Each
 * per-track file name is built from a string-table prefix, the track id and a shared suffix.
 * FromArchive reads the files back and finds the per-track files only through the track id list in
 * the header. All JSON goes through the shared JsonOptionsProvider options.
 */
using System.Text.Json;
using Formatting;
using Tortarix.Projects;
using Tortarix.Projects.Serialization;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Model;

namespace App.Json;

internal static class ProjectArchiveCodec
{
    public static ProjectArchive ToArchive(ProjectDocument document)
    {
        JsonSerializerOptions options = JsonOptionsProvider.Options;
        var archive = new ProjectArchive { Version = 2 };
        archive.SetFile(StringTable.DecodedString82(), JsonSerializer.Serialize(document.Header, options));
        archive.SetFile(StringTable.DecodedString83(), JsonSerializer.Serialize(document.Mixer, options));

        foreach (TrackSnapshot track in document.Tracks)
        {
            // The data file and the effects file differ only in prefix, and FromArchive builds the
            // same names to find them.
            archive.SetFile(StringTable.DecodedString84() + track.GetTrackData().GetId() + StringTable.DecodedString85(), JsonSerializer.Serialize(track.GetTrackData(), options));
            if (track.Effects is not null)
            {
                archive.SetFile(StringTable.DecodedString86() + track.GetTrackData().GetId() + StringTable.DecodedString85(), JsonSerializer.Serialize(track.Effects, options));
            }
        }

        return archive;
    }

    public static ProjectDocument FromArchive(ProjectArchive archive)
    {
        JsonSerializerOptions options = JsonOptionsProvider.Options;
        // The header is required: when its file is missing, Deserialize receives null and throws
        // ArgumentNullException.
        ProjectDto header = JsonSerializer.Deserialize<ProjectDto>(archive.GetFile(StringTable.DecodedString82())!, options)!;

        string? mixerJson = archive.GetFile(StringTable.DecodedString83());
        // A missing mixer file loads as a default PatternRecord.
        PatternRecord mixer = mixerJson is not null
            ? JsonSerializer.Deserialize<PatternRecord>(mixerJson, options)!
            : new PatternRecord();

        var tracks = new List<TrackSnapshot>();
        // Tracks load in header.Instruments order; a listed id with no data file is skipped, a
        // track file whose id is not listed is never read, and a null list yields no tracks.
        foreach (string trackId in header.Instruments ?? [])
        {
            string? trackJson = archive.GetFile(StringTable.DecodedString84() + trackId + StringTable.DecodedString85());
            if (trackJson is null)
            {
                continue;
            }

            TrackRecord trackData = JsonSerializer.Deserialize<TrackRecord>(trackJson, options)!;
            string? effectsJson = archive.GetFile(StringTable.DecodedString86() + trackId + StringTable.DecodedString85());
            // The effects file is optional, and a missing one leaves the snapshot's effects null.
            Arrangement? effects = effectsJson is not null
                ? JsonSerializer.Deserialize<Arrangement>(effectsJson, options)
                : null;
            tracks.Add(new TrackSnapshot(trackData, effects));
        }

        return new ProjectDocument { Header = header, Mixer = mixer, Tracks = tracks };
    }
}

internal static class ChordFactory
{
    public static List<NoteSpan>? ToDtos(IReadOnlyList<HarmonicSlot> slots)
    {
        if (slots.Count == 0)
        {
            return null;
        }

        // The root is stored as its integer value and the quality by enum name, and the fourth
        // field carries DurationTicks.
        return [.. slots.Select(slot => new NoteSpan((int)slot.Chord.Root, slot.Chord.Quality.ToString(), slot.StartTick, slot.DurationTicks))];
    }

    public static void ApplyDtos(List<NoteSpan>? dtos, Project project)
    {
        if (dtos is null || dtos.Count <= 0)
        {
            return;
        }

        foreach (NoteSpan dto in dtos)
        {
            Chord chord = CreateChord((PitchClass)dto.GetPitch(), dto.GetLabel());
            // Slots are appended to project.Chords.Slots without clearing it.
            project.Chords.Slots.Add(new HarmonicSlot(chord, dto.GetStartTick(), dto.GetEndTick()));
        }
    }

    public static Chord CreateChord(PitchClass root, string quality)
    {
        // An unknown quality name falls back to Major instead of failing, so "Sus3" gives a major
        // chord.
        ChordQuality chordQuality = Enum.TryParse(quality, out ChordQuality parsed)
            ? parsed
            : ChordQuality.Major;

        // Major has no arm of its own and reaches Chord.Major through the default arm.
        return chordQuality switch
        {
            ChordQuality.Minor => Chord.Minor(root),
            ChordQuality.Diminished => Chord.Diminished(root),
            ChordQuality.Augmented => Chord.Augmented(root),
            ChordQuality.Major7 => Chord.Major7th(root),
            ChordQuality.Minor7 => Chord.Minor7th(root),
            ChordQuality.Dominant7 => Chord.Dominant7th(root),
            ChordQuality.Diminished7 => Chord.Diminished7th(root),
            ChordQuality.HalfDiminished7 => Chord.HalfDiminished7th(root),
            ChordQuality.Sus2 => Chord.Sus2(root),
            ChordQuality.Sus4 => Chord.Sus4(root),
            _ => Chord.Major(root),
        };
    }
}
