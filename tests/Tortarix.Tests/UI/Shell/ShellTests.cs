using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Tortarix.CatalogServer;
using Tortarix.Genre;
using Tortarix.Sequencer.Midi;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Song.Arrangement;
using Tortarix.UI.Song.Generate;
using Tortarix.UI.Song.Mix;
using Tortarix.UI.Studio.Projects;
using Tortarix.UI.Studio.Settings;
using Tortarix.UI.Studio.Shell;
using StudioApp = Tortarix.UI.Studio.Shell.App;
using Tortarix.UI.Studio.Startup;
using Xunit;

namespace Tortarix.Tests.UI.Shell;

public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// Serves the catalog from the catalog-data folder next to the test binaries; Dispose shuts it
    /// down.
    /// </summary>
    private readonly CatalogStandIn _catalog = new(Path.Combine(AppContext.BaseDirectory, "catalog-data"));
    /// <summary>
    /// Holds every file these tests export, save or import; Dispose deletes it with its contents.
    /// </summary>
    private readonly string _files = Directory.CreateTempSubdirectory("tortarix-shell").FullName;

    public void Dispose()
    {
        _catalog.Dispose();
        Directory.Delete(_files, recursive: true);
    }

    [Fact]
    public Task StudioStarts_ToTheStartDialog_AndANewGenreProjectOpensInTheMainWindowWithItsViews() => UiSession.Run(async () =>
    {
        var studio = StudioHost.Start(_catalog);
        var startup = await studio.WaitForMainWindow<StartupDialog>();

        // The genres came from the catalog stand-in through the first-run sync.
        var panel = startup.FindControl<NewProjectPanel>("ProjectPanel")!;
        var genres = panel.FindControl<ListBox>("GenreList")!.Items.Cast<GenreEntry>().Select(g => g.Name).ToList();
        // The list must show the library's genres in the library's own order, not merely the same
        // set.
        Assert.Equal(StudioApp.Services!.GetRequiredService<GenreProfileLibrary>().All.Select(g => g.Name), genres);
        Assert.Contains("Rock", genres);
        panel.FindControl<ListBox>("GenreList")!.SelectedIndex = genres.IndexOf("Rock");
        // Raising Click runs the button's handler as a press would.
        panel.FindControl<Button>("CreateButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var main = await studio.WaitForMainWindow<MainWindow>();
        var project = StudioApp.Services.GetRequiredService<ProjectService>().Project;
        Assert.Equal("Rock", project.Genre.Name);
        Assert.NotEmpty(project.Structure.Sections);
        Assert.Contains(project.Tracks, t => t.Type == Tortarix.Sequencer.Model.TrackType.Drums);

        // The four workspace toggles show the editor host, the arrangement, the mixer and the
        // Generate page.
        var workspace = main.FindControl<WorkspaceHost>("Workspace")!;
        // The first four icon toggles in visual-tree order are paired by index with the view types
        // in `views`.
        var toggles = main.FindControl<ContentControl>("WorkspaceToolbarHost")!.GetVisualDescendants().OfType<KiwiIconToggle>().Take(4).ToList();
        Type[] views = [typeof(EditorHost), typeof(ArrangementHost), typeof(MasterMixerView), typeof(GeneratePage)];
        // After each toggle is checked, the pending dispatcher jobs are run so the visibility
        // change has been applied before exactly one workspace child is expected to be visible.
        for (int i = 3; i >= 0; i--)
        {
            toggles[i].IsChecked = true;
            Dispatcher.UIThread.RunJobs();
            var shown = Assert.Single(workspace.Children, c => c.IsVisible);
            // A view may sit inside a ScrollViewer; in that case its content is the control whose
            // type is checked.
            Assert.IsType(views[i], shown is ScrollViewer { Content: Control inner } ? inner : shown);
        }
        main.Close();
    });

    [Fact]
    public Task AProject_IsExportedSavedAndOpenedAgainFromTheRecentList() => UiSession.Run(async () =>
    {
        var (studio, main) = await StartNewProject();
        var services = StudioApp.Services!;
        var project = services.GetRequiredService<ProjectService>().Project;
        var lead = project.Tracks.First(t => t.Type == Tortarix.Sequencer.Model.TrackType.Melodic);
        var pattern = (Tortarix.Sequencer.Model.Pattern)lead.Placements[0].Pattern;
        // Gives the exports a known note, MIDI 64, to look for in the written and the reopened
        // files.
        pattern.AddNote(new(Tortarix.Theory.Core.Note.FromMidi(64), 0, 480));

        // The menu's commands, each answered in its file dialog.
        var store = services.GetRequiredService<ProjectStore>();
        // The audio path ends in .mp3 although the variable is named wav; the format is expected
        // to follow that extension.
        string mid = Path.Combine(_files, "song.mid"), wav = Path.Combine(_files, "song.mp3"), ksz = Path.Combine(_files, "song.ksz");
        // Each command is started first and awaited only after its dialog is answered, because the
        // returned task waits on the user's pick and awaiting it earlier would never finish.
        var export = store.ExportMidiAsync();
        await studio.AnswerFileDialog(mid);
        await export;
        Assert.Contains(MidiImport.ReadFromFile(mid).Tracks, t => t.Notes.Any(n => n.MidiNote == 64));
        export = store.ExportAudioAsync();
        await studio.AnswerFileDialog(wav);
        await export;
        // The extension picked in the dialog chose MP3: an MPEG frame, not a RIFF header.
        Assert.Equal(0xFF, File.ReadAllBytes(wav).SkipWhile(b => b != 0xFF).First());
        // A WAV file would begin with the four ASCII bytes RIFF.
        Assert.NotEqual("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(wav), 0, 4));
        var save = store.SaveAsync();
        await studio.AnswerFileDialog(ksz);
        await save;
        // Captured before the window closes, to compare with the reopened project.
        var names = project.Tracks.Select(t => t.Name).ToList();
        main.Close();

        // Started again, the start dialog offers the saved project first among the recent ones.
        studio = StudioHost.Start(_catalog);
        var startup = await studio.WaitForMainWindow<StartupDialog>();
        var recent = startup.FindControl<ListBox>("RecentList")!;
        Assert.Equal(ksz, ((RecentProjectEntry)recent.Items[0]!).FullPath);
        recent.SelectedIndex = 0;
        // A double tap on the selected entry opens it.
        recent.RaiseEvent(new Avalonia.Input.TappedEventArgs(Avalonia.Input.InputElement.DoubleTappedEvent, null!));
        main = await studio.WaitForMainWindow<MainWindow>();
        var reopened = StudioApp.Services!.GetRequiredService<ProjectService>().Project;
        Assert.Equal(names, reopened.Tracks.Select(t => t.Name));
        Assert.Contains(((Tortarix.Sequencer.Model.Pattern)reopened.Tracks.First(t => t.Name == lead.Name).Placements[0].Pattern).Events, n => n.MidiNote == 64);
        main.Close();
    });

    [Fact]
    public Task SettingsDialogFolders_OutliveTheMainWindowsOwnSave_AndAreShownAfterARestart() => UiSession.Run(async () =>
    {
        // The settings file outlives the test, so the user's own settings are kept here and
        // written back in the finally block.
        var before = UserSettingsStore.Load();
        // Only the instruments folder is created; the VST3 path is added as text and never made on
        // disk.
        string instruments = Directory.CreateDirectory(Path.Combine(_files, "instruments")).FullName, plugins = Path.Combine(_files, "vst3");
        try
        {
            var dialog = await OpenSettings();
            var main = (Window)dialog.Owner!;
            dialog.GetLogicalDescendants().OfType<TextBox>().Single(b => b.PlaceholderText == "Instruments folder…").Text = instruments;
            dialog.VM.AddVst3Path(plugins);
            // OK commits the dialog's values.
            dialog.GetLogicalDescendants().OfType<Button>().Single(b => "OK".Equals(b.Content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            // Closing saves the window's geometry and panels to the same file.
            main.Close();
            // Reading the file after the main window has closed shows that the folders survived
            // that window's own save of geometry and panels.
            var saved = UserSettingsStore.Load();
            Assert.Equal(instruments, saved.InstrumentsPath);
            Assert.Contains(plugins, saved.Vst3ScanPaths);

            // A new studio start; the dialog must show the saved values again.
            dialog = await OpenSettings();
            Assert.Equal(instruments, dialog.GetLogicalDescendants().OfType<TextBox>().Single(b => b.PlaceholderText == "Instruments folder…").Text);
            Assert.Contains(plugins, dialog.GetLogicalDescendants().OfType<ListBox>().Single().Items);
            ((Window)dialog.Owner!).Close();
        }
        finally
        {
            UserSettingsStore.Save(before);
        }
    });

    [Fact]
    public Task AnImportedMidiTrack_PlaysTheInstrumentOfItsProgramChange() => UiSession.Run(async () =>
    {
        var (studio, main) = await StartNewProject();
        var services = StudioApp.Services!;

        // A drum track (channel 10: a kick on beat 1, a snare on beat 2), then one on channel 2:
        // program 80 (General MIDI's first synth lead), then A4 for a beat (480 ticks).
        byte[] drums = [0, 0x99, 36, 100, 0x78, 0x89, 36, 0, 0x82, 0x68, 0x99, 38, 100, 0x78, 0x89, 38, 0, 0, 0xFF, 0x2F, 0];
        byte[] events = [0, 0xC1, 80, 0, 0x91, 69, 100, 0x83, 0x60, 0x81, 69, 0, 0, 0xFF, 0x2F, 0];
        string mid = Path.Combine(_files, "lead.mid"), wav = Path.Combine(_files, "lead.wav");
        // A header chunk and two track chunks; each track's length is written as three zero bytes
        // plus one byte from the array's length, which holds only while each event array stays
        // under 256 bytes.
        File.WriteAllBytes(mid, [.. "MThd"u8, 0, 0, 0, 6, 0, 1, 0, 2, 0x01, 0xE0, .. "MTrk"u8, 0, 0, 0, (byte)drums.Length, .. drums,
            .. "MTrk"u8, 0, 0, 0, (byte)events.Length, .. events]);
        var import = services.GetRequiredService<ProjectStore>().ImportMidiAsync();
        await studio.AnswerFileDialog(mid);
        await import;

        // The drum track's hits are on its kit's kick and snare lanes.
        var tracks = services.GetRequiredService<ProjectService>().Project.Tracks;
        // The imported tracks come last: drums second from last and the lead last. Steps is
        // indexed by voice then step, so the snare on beat 2 at step 4 means four steps to a beat.
        var beat = (Tortarix.Sequencer.Drums.DrumPattern)tracks[^2].GetPlacementAt(0)!.Pattern;
        Assert.True(beat.Steps[Array.FindIndex(beat.Voices, v => v.MidiNote == 36), 0]);
        Assert.True(beat.Steps[Array.FindIndex(beat.Voices, v => v.MidiNote == 38), 4]);

        // Rendered alone, the imported lead sounds.
        tracks.ForEach(t => t.Solo = t == tracks[^1]);
        await services.GetRequiredService<Tortarix.UI.Playback.Engine.OfflineRenderService>()
            .ExportAsync(wav, Tortarix.UI.Playback.Engine.AudioExportFormat.Wav, false, null, CancellationToken.None);
        // The render passes only if its peak sample exceeds 1000.
        Assert.True(Playback.PlaybackEngineTests.WavPeak(wav) > 1000);
        main.Close();
    });

    [Fact]
    public Task RightAfterOpen_ANoteTypedInThePianoRollSoundsOnTheTracksInstrument() => UiSession.Run(async () =>
    {
        var (studio, main) = await StartNewProject();
        var services = StudioApp.Services!;
        var store = services.GetRequiredService<ProjectStore>();
        var ksz = Path.Combine(_files, "keys.ksz");
        // Saved first so that Open below has a file to load.
        var save = store.SaveAsync();
        await studio.AnswerFileDialog(ksz);
        await save;

        // ☰ Open… the saved project; the piano roll is on its first track, brought up with its instrument.
        var open = store.OpenAsync();
        await studio.AnswerFileDialog(ksz);
        await open;
        var track = services.GetRequiredService<ProjectService>().Project.Tracks[0];
        var piano = main.GetVisualDescendants().OfType<EditorHost>().Single().PianoEditor;
        // A nonzero native id is required, and the piano grid must use that same id.
        Assert.NotEqual(0, track.NativeTrackId);
        Assert.Equal(track.NativeTrackId, piano.Grid.TrackId);

        // Typing degree 1 writes the note and sounds it.
        Assert.True(piano.HandleKeyDown(new Avalonia.Input.KeyEventArgs { Key = Avalonia.Input.Key.D1 }));
        // At least one voice must be sounding on the track's id right after the key press.
        Assert.True(services.GetRequiredService<Tortarix.Audio.AudioService>().KiwiSynthManager.GetVoiceCount(track.NativeTrackId) > 0);
        main.Close();
    });

    /// <summary>Starts the studio and creates the start dialog's project.</summary>
    private async Task<(StudioHost, MainWindow)> StartNewProject()
    {
        // Creates whatever project the start dialog has selected by default.
        var studio = StudioHost.Start(_catalog);
        var startup = await studio.WaitForMainWindow<StartupDialog>();
        startup.FindControl<NewProjectPanel>("ProjectPanel")!.FindControl<Button>("CreateButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        return (studio, await studio.WaitForMainWindow<MainWindow>());
    }

    /// <summary>Starts the studio with a new project and opens ⚙ on its Instruments tab.</summary>
    private async Task<SettingsDialog> OpenSettings()
    {
        var (_, main) = await StartNewProject();
        // The settings button is found by its ⚙ content.
        main.GetVisualDescendants().OfType<Button>().Single(b => "⚙".Equals(b.Content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // The dialog is owned by the main window, which is how it is found and later reached
        // through Owner.
        var dialog = main.OwnedWindows.OfType<SettingsDialog>().Single();
        // The Instruments tab button is the first button holding a TextBlock that reads
        // Instruments.
        dialog.GetLogicalDescendants().OfType<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Instruments"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        return dialog;
    }

    [Fact]
    public void ScreenshotCommand_WritesTheShotAndExits0_OrExits1WhenTheProjectLacksItsTrack()
    {
        // The PNG goes into a shots subfolder that the test does not create.
        string ksz = Path.Combine(_files, "demo.ksz"), png = Path.Combine(_files, "shots", "mixer.png");
        // A default project archive, written without starting the studio.
        ProjectStore.WriteProjectArchive(ksz, Tortarix.Projects.Serialization.ProjectSerializer.Serialize(ProjectStore.CreateDefaultProject()));

        // The studio itself, as a user runs the command, on a virtual X display.
        int Run(string shot)
        {
            // xvfb-run with -a picks a free display number, so the built Tortarix.UI binary can
            // run with its screenshot arguments.
            using var studio = System.Diagnostics.Process.Start("xvfb-run", ["-a", Path.Combine(AppContext.BaseDirectory, "Tortarix.UI"),
                "--screenshot", "--project", ksz, "--out", png, "--size", "800x500", "--settle", "200", "--shot", shot])!;
            // Fails if the process is still running after one minute.
            Assert.True(studio.WaitForExit(TimeSpan.FromMinutes(1)));
            return studio.ExitCode;
        }

        Assert.Equal(0, Run("mixer"));
        // A PNG at twice the window's size: the IHDR width and height, big-endian.
        var header = File.ReadAllBytes(png)[16..24];
        // The shot is expected at twice the requested 800x500 size, so 1600 by 1000.
        Assert.Equal((1600, 1000), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4))));
        // The same default project is expected to give exit code 1 for the editor-wind shot.
        Assert.Equal(1, Run("editor-wind"));
    }
}
