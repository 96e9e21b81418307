/*
 * Turns file picker choices and startup choices into projects that are handed to the project
 * service, and writes the current project back to disk. Reading goes through ReadProjectArchive,
 * which checks the first bytes: a zip yields every entry, while gzip or plain text is wrapped as a
 * single project.json, and in every case the version is read from the JSON. Saving captures plugin
 * states, records recent instruments, serializes, writes a .ksz zip off the UI thread, bumps the
 * recent list and then drops the auto-save recovery, in that order. Audio and MIDI exports first
 * ask for an export scope, but only when some track is muted or soloed. MIDI import merges the
 * file's tracks into the project's first section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Tortarix.Audio;
using Tortarix.Catalog.Patterns;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Genre;
using Tortarix.Genre.Model;
using Tortarix.Generative;
using Tortarix.Projects;
using Tortarix.Projects.Serialization;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Startup;

namespace Tortarix.UI.Studio.Projects;

/// <summary>
/// File and project I/O for the studio: new/open/save projects, archive read/write,
/// startup-result resolution, and MIDI/audio export and import.
/// </summary>
internal sealed class ProjectStore
{
    /// <summary>
    /// Offered by both the open and the save picker; it is the only type the save picker offers.
    /// </summary>
    private static readonly FilePickerFileType CompressedType = new("Tortarix Project")
    {
        Patterns = new[] { "*.ksz" }
    };

    /// <summary>
    /// Offered only when opening, because WriteProjectArchive refuses any extension other than
    /// .ksz.
    /// </summary>
    private static readonly FilePickerFileType PlainJsonType = new("Tortarix Project (legacy)")
    {
        Patterns = new[] { "*.kseq" }
    };

    private readonly AutoSaveService _autoSave;
    private readonly GenreProfileLibrary _genreLibrary;
    private readonly IInstrumentLibrary _instrumentLibrary;
    private readonly IInstrumentLoader _instrumentLoader;
    private readonly InstrumentMatcher _instrumentMatcher;
    private readonly InstrumentTrackLoader _instrumentTrackLoader;
    private readonly OfflineRenderService _offlineRender;
    /// <summary>
    /// Called each time a dialog is shown, so the dialog gets whatever window the delegate returns
    /// at that moment.
    /// </summary>
    private readonly Func<Window> _ownerWindow;
    private readonly PatternStore _patternStore;
    private readonly ProjectService _projectService;
    /// <summary>
    /// Resolved on each picker call rather than once in the constructor.
    /// </summary>
    private readonly Func<IStorageProvider> _storageProvider;

    public ProjectStore(
        Func<IStorageProvider> storageProvider,
        Func<Window> ownerWindow,
        ProjectService projectService,
        GenreProfileLibrary genreLibrary,
        PatternStore patternStore,
        OfflineRenderService offlineRender,
        IInstrumentLibrary instrumentLibrary,
        IInstrumentLoader instrumentLoader,
        InstrumentTrackLoader instrumentTrackLoader,
        AutoSaveService autoSave)
    {
        _storageProvider = storageProvider;
        _ownerWindow = ownerWindow;
        _projectService = projectService;
        _genreLibrary = genreLibrary;
        _patternStore = patternStore;
        _offlineRender = offlineRender;
        _instrumentLibrary = instrumentLibrary;
        // Built from the same library that is used later to activate imported instruments, so
        // matched ids refer to instruments that library holds.
        _instrumentMatcher = new InstrumentMatcher(instrumentLibrary);
        _instrumentLoader = instrumentLoader;
        _instrumentTrackLoader = instrumentTrackLoader;
        _autoSave = autoSave;
    }

    public bool CanExportAudio => _offlineRender.CanExport;

    /// <summary>
    /// Uses the same build path as a new project chosen at startup; genre instruments are loaded
    /// only when a profile was chosen, otherwise the loader assigns a default instrument if it
    /// decides one is needed.
    /// </summary>
    public async Task ApplyNewProjectAsync(NewProjectResult result)
    {
        var project = BuildProjectFromNewProjectResult(result, _patternStore);
        _projectService.LoadProject(project);

        if (result.Genre.Profile != null)
        {
            await _instrumentTrackLoader.LoadInstrumentsAsync(result.Genre.Profile);
        }
        else
        {
            _instrumentTrackLoader.AssignDefaultInstrumentIfNeeded();
        }
    }

    /// <summary>
    /// Returns without doing anything when rendering is unavailable, the scope dialog is dismissed,
    /// or the save picker is cancelled.
    /// </summary>
    public async Task ExportAudioAsync(IProgress<ExportProgress>? progress = null, CancellationToken ct = default)
    {
        if (!_offlineRender.CanExport)
        {
            return;
        }

        var exportAll = await AskExportScope();
        if (exportAll is null)
        {
            return;
        }

        var storage = _storageProvider();
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Audio",
            DefaultExtension = "wav",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("WAV Audio")
                {
                    Patterns = new[] { "*.wav" }
                },
                new FilePickerFileType("MP3 Audio")
                {
                    Patterns = new[] { "*.mp3" }
                }
            }
        });
        if (file is null)
        {
            return;
        }

        // The format comes only from the chosen path's extension, case-insensitively: "mix.MP3"
        // gives Mp3, while "mix.wav", "mix.ogg" or "mix" all give Wav.
        var outPath = file.Path.LocalPath;
        var format = Path.GetExtension(outPath).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            ? AudioExportFormat.Mp3
            : AudioExportFormat.Wav;

        await _offlineRender.ExportAsync(outPath, format, exportAll.Value, progress, ct);
    }

    public async Task ExportMidiAsync()
    {
        var exportAll = await AskExportScope();
        if (exportAll is null)
        {
            return;
        }

        var storage = _storageProvider();
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export MIDI",
            DefaultExtension = "mid",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("MIDI File")
                {
                    Patterns = new[] { "*.mid" }
                }
            }
        });
        if (file is null)
        {
            return;
        }

        var proj = _projectService.Project;
        // Runs synchronously on the calling thread, using the project's current tracks, section
        // layout, tempo and key.
        MidiExport.WriteToFile(file.Path.LocalPath, new MidiExportOptions
        {
            Tracks = proj.Tracks,
            Sections = proj.BuildSectionLayout(),
            Bpm = proj.Bpm,
            Key = proj.Key,
            ExportAll = exportAll.Value
        });
    }

    /// <summary>
    /// The file's tempo replaces the project's, and its notes are placed at the start of the first
    /// section, which is created or lengthened to fit them.
    /// </summary>
    public async Task ImportMidiAsync()
    {
        var storage = _storageProvider();
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import MIDI",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("MIDI File")
                {
                    Patterns = new[] { "*.mid", "*.midi" }
                }
            }
        });
        if (files.Count == 0)
        {
            return;
        }

        var path = files[0].Path.LocalPath;

        MidiImportResult result;
        // Only these three exception types are logged and swallowed; any other failure propagates
        // to the caller.
        try
        {
            result = MidiImport.ReadFromFile(path);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException)
        {
            Logger.Warn($"MIDI import failed: {ex.Message}");
            return;
        }

        if (result.Tracks.Count == 0)
        {
            Logger.Info("MIDI file contains no note data.");
            return;
        }

        // Tempo is always overwritten, but the key changes only when the file declared one.
        _projectService.SetBpm(result.Bpm);
        if (result.Key is not null)
        {
            _projectService.Project.Key = result.Key;
        }

        // Latest note end across the tracks that have notes; DefaultIfEmpty keeps Max from
        // throwing when every track is empty, giving 0.
        long endTick = result.Tracks
            .Where(t => t.Notes.Count > 0)
            .Select(t => t.Notes.Max(n => n.EndTick))
            .DefaultIfEmpty(0L)
            .Max();

        var section = _projectService.Project.Structure.Sections.FirstOrDefault();
        if (section is null)
        {
            // Rounds up to whole bars with a floor of one: an end at 2.5 bars makes a 3-bar
            // section, and an end at tick 0 still makes 1 bar.
            int bars = Math.Max(1, (int)Math.Ceiling(endTick / (double)SequencerClock.TicksPerBar));
            section = _projectService.AddSection("Imported", SectionRole.Verse, bars);
        }
        else if (endTick > section.LengthTicks)
        {
            // An existing section is only ever lengthened here, never shortened, and is grown only
            // when the notes run past its end.
            int needed = (int)Math.Ceiling(endTick / (double)SequencerClock.TicksPerBar);
            section.LengthBars = needed;
        }

        // Imported note ticks are kept as read, so they are measured from this section's start.
        long startTick = _projectService.Project.SectionStartTick(section);

        foreach (var t in result.Tracks)
        {
            if (t.Notes.Count == 0)
            {
                continue;
            }

            // Each MIDI track that has notes becomes a new track, typed as drums when it came from
            // the drum channel and as melodic otherwise.
            var track = _projectService.AddTrack(t.Name,
                t.IsDrumChannel ? TrackType.Drums : TrackType.Melodic);

            // Tracks without a program number get no instrument id and are not activated here.
            if (t.GmProgram is { } program)
            {
                var family = GeneralMidiFamilyExtensions.FamilyFromProgram(program);
                track.InstrumentId = _instrumentMatcher.FindBestMatch(family, t.Name, null);
                // Brought up as a loaded project's instruments are.
                _instrumentLoader.Activate(track, _instrumentLibrary);
            }

            // Melodic notes are copied unchanged into a pattern the length of the section, even
            // when notes end beyond that length.
            if (track.Type == TrackType.Melodic)
            {
                var pattern = new Pattern($"{section.Name} — {track.Name}", section.LengthTicks);
                foreach (var n in t.Notes)
                {
                    pattern.AddNote(n);
                }

                // Reuses a placement already sitting at the section start by swapping its pattern,
                // so the track never holds two placements at the same tick.
                var existing = track.GetPlacementAt(startTick);
                if (existing is not null)
                {
                    existing.Pattern = pattern;
                }
                else
                {
                    track.AddPlacement(new PatternPlacement(pattern, startTick));
                }
            }
            else
            {
                // The pattern covers the later of the last note's end and the section's end.
                long lengthTicks = Math.Max(t.Notes.Max(n => n.EndTick), section.LengthTicks);
                var created = TrackPatternFactory.CreateFresh(track, $"{section.Name} — {track.Name}", section.LengthTicks);
                // Hits are written only when the factory returns a drum pattern; any other pattern
                // type is placed empty.
                if (created is DrumPattern drum)
                {
                    drum.LengthTicks = lengthTicks;
                    // Each hit lands on the voice that plays its note, at the nearest sixteenth of
                    // the bar: the one-bar grid repeats over the section, so every bar folds onto
                    // it. A note that no voice of the kit plays is left out.
                    foreach (var n in t.Notes)
                    {
                        int voice = Array.FindIndex(drum.Voices, v => v.MidiNote == n.MidiNote);
                        if (voice < 0) continue;
                        // Scales the tick to steps and wraps into one bar: with 16 steps, a note
                        // at 1.25 grid lengths gives round(20) = 20, and 20 % 16 = 4, so it lands
                        // on step 4.
                        int step = (int)Math.Round(n.StartTick * drum.StepCount / (double)drum.GridTicks) % drum.StepCount;
                        drum.Steps[voice, step] = true;
                        drum.Velocities[voice, step] = n.Velocity;
                    }
                }

                var existing = track.GetPlacementAt(startTick);
                if (existing is not null)
                {
                    existing.Pattern = created;
                }
                else
                {
                    track.AddPlacement(new PatternPlacement(created, startTick));
                }
            }
        }
    }

    /// <summary>
    /// Any failure in reading or deserializing yields the default project. The path joins the
    /// recent list as soon as the file reads, before deserializing, so a readable file that fails
    /// to deserialize is still listed.
    /// </summary>
    public static Project LoadProjectFromFile(string path, GenreProfileLibrary genreLibrary)
    {
        try
        {
            var archive = ReadProjectArchive(path);
            RecentProjectStore.AddOrBump(path);
            return ProjectSerializer.Deserialize(archive, genreLibrary);
        }
        catch
        {
            return CreateDefaultProject();
        }
    }

    /// <summary>
    /// The file is read on the thread pool and deserialized on the caller; nothing is caught here,
    /// so a bad file propagates and the recent list is bumped only after a successful load.
    /// </summary>
    public async Task OpenAsync()
    {
        var storage = _storageProvider();
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open Project",
            AllowMultiple = false,
            FileTypeFilter = new[] { CompressedType, PlainJsonType }
        });
        if (files.Count == 0)
        {
            return;
        }

        var path = files[0].Path.LocalPath;
        var archive = await Task.Run(() => ReadProjectArchive(path));
        _projectService.LoadProject(ProjectSerializer.Deserialize(archive, _genreLibrary));
        RecentProjectStore.AddOrBump(path);
    }

    /// <summary>
    /// Any startup result type not matched below falls back to the default project.
    /// </summary>
    public static Project ResolveStartupProject(
        StartupResult result, GenreProfileLibrary genreLibrary, PatternStore patternStore)
    {
        return result switch
        {
            StartupOpenRecent openRecent
                => LoadProjectFromFile(openRecent.FilePath, genreLibrary),
            StartupNewProject newProject
                => BuildProjectFromNewProjectResult(newProject.NewProject, patternStore),
            StartupRecoverProject recover
                => LoadRecoveryFromFile(recover.RecoveryFilePath, genreLibrary),
            _ => CreateDefaultProject()
        };
    }

    /// <summary>
    /// Unlike LoadProjectFromFile, a failure is logged before falling back, and the recent list is
    /// left untouched.
    /// </summary>
    private static Project LoadRecoveryFromFile(string path, GenreProfileLibrary genreLibrary)
    {
        try
        {
            return ProjectSerializer.Deserialize(ReadProjectArchive(path), genreLibrary);
        }
        catch (Exception ex)
        {
            Logger.Warn($"Failed to read recovery file: {ex.Message}");
            return CreateDefaultProject();
        }
    }

    /// <summary>
    /// Saving always goes through the picker and always writes the .ksz zip form.
    /// </summary>
    public async Task SaveAsync()
    {
        var storage = _storageProvider();
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Project",
            SuggestedFileName = _projectService.Project.Name,
            DefaultExtension = "ksz",
            FileTypeChoices = new[] { CompressedType }
        });
        if (file is null)
        {
            return;
        }

        // Plugin states must be captured first, because both RefreshRecentInstruments and the
        // serializer read the tracks' stored state bytes.
        _instrumentLoader.CapturePluginStates(_projectService.Project.Tracks);
        RefreshRecentInstruments(_projectService.Project.Tracks);

        var archive = ProjectSerializer.Serialize(_projectService.Project);
        var path = file.Path.LocalPath;
        // Forces the extension so WriteProjectArchive will not throw, for example "song.kseq"
        // becomes "song.ksz" and "song" becomes "song.ksz".
        if (!Path.GetExtension(path).Equals(".ksz", StringComparison.OrdinalIgnoreCase))
        {
            path = Path.ChangeExtension(path, ".ksz");
        }

        await Task.Run(() => WriteProjectArchive(path, archive));
        RecentProjectStore.AddOrBump(path);
        // Recovery data is discarded only after the write finishes, so a failed write leaves it in
        // place.
        _autoSave.DiscardRecovery();
    }

    internal static Project BuildProjectFromNewProjectResult(NewProjectResult result, PatternStore patternStore)
    {
        var profile = result.Genre.Profile;
        if (profile is null)
        {
            return BuildProjectWithoutGenre(result);
        }

        return BuildProjectWithGenre(result, profile, patternStore);
    }

    /// <summary>
    /// Relies on AddDefaultSkeleton leaving at least one section, since Sections[0] is read without
    /// a check.
    /// </summary>
    internal static Project CreateDefaultProject()
    {
        var project = new Project();
        var track = new Track("Track 1");
        GenreProjectSetup.AddDefaultSkeleton(project);

        // Fill the single default section with a starter pattern.
        var section = project.Structure.Sections[0];
        var pattern = TrackPatternFactory.CreateFresh(track, $"{section.Name} — {track.Name}", section.LengthTicks);
        track.AddPlacement(new PatternPlacement(pattern, 0));

        project.Tracks.Add(track);
        return project;
    }

    /// <summary>
    /// The format is chosen from the content, not the extension, so a renamed file still opens.
    /// </summary>
    internal static ProjectArchive ReadProjectArchive(string path)
    {
        var bytes = File.ReadAllBytes(path);

        // Zip archive — the native multi-file .ksz container.
        if (bytes.Length >= 4 && bytes[0] == 0x50 && bytes[1] == 0x4B) // PK
        {
            return ReadZipArchive(bytes);
        }

        // Older single-file formats: gzip-compressed JSON, or plain JSON text.
        string json;
        // Gzip streams begin with the bytes 1F 8B.
        if (bytes.Length >= 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
        {
            using var gz = new MemoryStream(bytes);
            using var decompress = new GZipStream(gz, CompressionMode.Decompress);
            using var reader = new StreamReader(decompress);
            json = reader.ReadToEnd();
        }
        else
        {
            // Any other content is decoded as UTF-8 without validation; whether it is usable JSON
            // is left to the serializer.
            json = Encoding.UTF8.GetString(bytes);
        }

        var archive = new ProjectArchive();
        // Wrapping the single-file forms under "project.json" lets the serializer receive the same
        // archive shape as from a zip.
        archive.SetFile("project.json", json);
        archive.Version = ReadVersionFromJson(json);
        return archive;
    }

    /// <summary>
    /// File.Create truncates an existing file, and each archive file becomes one zip entry written
    /// as text with StreamWriter's default UTF-8 encoding.
    /// </summary>
    internal static void WriteProjectArchive(string path, ProjectArchive archive)
    {
        if (!Path.GetExtension(path).Equals(".ksz", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException(
                $"Projects can only be saved as .ksz — '{Path.GetExtension(path)}' is the legacy single-file format, which cannot hold a project's tracks or timeline. Existing .kseq files still open.");
        }

        using var stream = File.Create(path);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        foreach (var fileName in archive.FileNames)
        {
            var entry = zip.CreateEntry(fileName, CompressionLevel.Optimal);
            using var entryStream = entry.Open();
            using var writer = new StreamWriter(entryStream);
            writer.Write(archive.GetFile(fileName));
        }
    }

    /// <summary>
    /// Returns true without showing a dialog when no track is muted or soloed; otherwise returns
    /// the dialog's result, where null means it was dismissed.
    /// </summary>
    private async Task<bool?> AskExportScope()
    {
        var project = _projectService.Project;
        var anyMuted = project.Tracks.Any(t => t.Muted);
        var anySoloed = project.Tracks.Any(t => t.Solo);
        if (!anyMuted && !anySoloed)
        {
            return true;
        }

        var dialog = new ExportScopeDialog();
        return await dialog.ShowDialog<bool?>(_ownerWindow());
    }

    private static Project BuildProjectWithGenre(
        NewProjectResult result, GenreProfile profile, PatternStore patternStore)
    {
        return GenreProjectSetup.BuildProjectStructure(
            result.Bpm,
            result.Key.Key,
            profile,
            patternStore,
            result.Mode);
    }

    /// <summary>
    /// Without a genre, the project gets one track and one 8-bar verse that starts at tick 0,
    /// filled with a fresh pattern.
    /// </summary>
    private static Project BuildProjectWithoutGenre(NewProjectResult result)
    {
        var project = new Project
        {
            Name = "Untitled",
            Bpm = result.Bpm,
            Key = result.Key.Key
        };

        var track = new Track("Track 1");
        var section = new SectionRegion("Verse", SectionRole.Verse, 8);

        var pattern = TrackPatternFactory.CreateFresh(track, $"{section.Name} — {track.Name}", section.LengthTicks);
        track.AddPlacement(new PatternPlacement(pattern, 0));

        project.Tracks.Add(track);
        project.Structure.Sections.Add(section);
        return project;
    }

    /// <summary>
    /// A track is pushed to the recent instruments only when it has an instrument id, non-empty
    /// plugin state bytes, and an id that matches an installed instrument.
    /// </summary>
    private void RefreshRecentInstruments(IReadOnlyList<Track> tracks)
    {
        var installed = _instrumentLibrary.GetAll();
        foreach (var track in tracks)
        {
            if (track.InstrumentId is null)
            {
                continue;
            }

            var stateBytes = track.PluginState;
            if (stateBytes == null || stateBytes.Length == 0)
            {
                continue;
            }

            var info = installed.FirstOrDefault(i => i.Id == track.InstrumentId);
            if (info is null)
            {
                continue;
            }

            var programName = _instrumentLoader.GetCurrentProgramName(track);
            RecentInstrumentStore.Push(info, stateBytes, programName);
        }
    }

    /// <summary>
    /// A missing "Version" property, a non-integer value or unparsable JSON all give 0; GetInt32
    /// throwing is caught by the same handler.
    /// </summary>
    private static int ReadVersionFromJson(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("Version", out var v) ? v.GetInt32() : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Every entry is read as text; the version is set only when a project.json entry exists,
    /// otherwise it keeps the archive's default.
    /// </summary>
    private static ProjectArchive ReadZipArchive(byte[] bytes)
    {
        var archive = new ProjectArchive();
        using var ms = new MemoryStream(bytes);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            using var entryStream = entry.Open();
            using var reader = new StreamReader(entryStream);
            archive.SetFile(entry.FullName, reader.ReadToEnd());
        }

        var projectJson = archive.GetFile("project.json");
        if (projectJson != null)
        {
            archive.Version = ReadVersionFromJson(projectJson);
        }

        return archive;
    }
}
