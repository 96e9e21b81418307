using Avalonia.Controls;
using Avalonia.Interactivity;
using Tortarix.Catalog.Instruments;
using Tortarix.Projects;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;
using Tortarix.Tests.UI.Playback;
using Tortarix.Theory.Core;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;
using Tortarix.UI.Studio.Startup;
using Xunit;

namespace Tortarix.Tests.UI.Studio;

/// <summary>
/// As a class fixture, one catalog is synced once and shared by every test here.
/// </summary>
public class StartupTests(StandInCatalog catalog) : IClassFixture<StandInCatalog>
{
    [Fact]
    public Task StartupDialog_ListsTheCatalogGenresAndReturnsTheNewProject() => UiSession.Run(() =>
    {
        var genres = GenreEntry.FromLibrary(catalog.Genres);
        var dialog = new StartupDialog(genres, KeyEntry.All, [], isFirstLaunch: true, ArrangementMode.FreeForm);
        dialog.Show();
        var panel = dialog.FindControl<NewProjectPanel>("ProjectPanel")!;
        var list = panel.FindControl<ListBox>("GenreList")!;

        // The first-run question starts on "new to this", which lays the song out in sections:
        // only genres with a profile are offered.
        Assert.Equal(catalog.Genres.All.Select(g => g.Name), list.Items.Cast<GenreEntry>().Select(g => g.Name));
        // Picks the second genre, and the profile read below uses the same index.
        list.SelectedIndex = 1;
        panel.FindControl<Button>("CreateButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var created = Assert.IsType<StartupNewProject>(dialog.Result).NewProject;
        var profile = catalog.Genres.All[1];
        Assert.Same(profile, created.Genre.Profile);
        // The tempo is drawn from the profile's range, so only the bounds are checked.
        Assert.InRange(created.Bpm, profile.TempoRange.min, profile.TempoRange.max);
        // The key follows whatever the key selector shows, whatever its default.
        Assert.Same(KeyEntry.All[panel.FindControl<KeySelector>("KeyCombo")!.SelectedIndex], created.Key);
        Assert.Equal((ArrangementMode.Sections, StartingExperience.NewToMusicSoftware), (created.Mode, dialog.Experience));
        Assert.False(dialog.IsVisible);
    });

    [Fact]
    public Task ANewGenreProject_HasTheGenresSectionsAndInstrumentTracks() => UiSession.Run(() =>
    {
        var rock = catalog.Genres.FindByName("Rock")!;
        var choice = new NewProjectResult(new GenreEntry(rock.Name, rock), 120, KeyEntry.All[0], ArrangementMode.Sections);

        using var studio = new TestStudio();
        studio.Projects.LoadProject(ProjectStore.ResolveStartupProject(new StartupNewProject(choice), catalog.Genres, catalog.Patterns));

        var project = studio.Project;
        Assert.Same(rock, project.Genre);
        Assert.Equal(rock.SongStructure.DefaultArrangement, project.Structure.Sections.Select(s => s.Role));
        // One track per signature instrument, then one per kind of typical instrument: the bass
        // and the organ share the melodic track type and still get a track each.
        Assert.Equal(["Overdriven Guitar", "Rock Kit", "Finger Bass", "Rock Organ"], project.Tracks.Select(t => t.Name));
        // Every track gets one placement per section, including sections it may leave silent.
        Assert.All(project.Tracks, t => Assert.Equal(project.Structure.Sections.Count, t.Placements.Count));
        var kit = project.Tracks.Single(t => t.Type == TrackType.Drums);
        // Section 1 is taken as the verse. At least one set step shows the kit received a real
        // pattern, not an empty one.
        var verse = (DrumPattern)kit.GetPlacementAt(project.SectionStartTick(project.Structure.Sections[1]))!.Pattern;
        Assert.Contains(true, verse.Steps.Cast<bool>());
    });

    [Fact]
    public Task ANewRockProject_OnTheBuiltInInstrumentsAlone_SoundsOnEveryTrack() => UiSession.Run(async () =>
    {
        var rock = catalog.Genres.FindByName("Rock")!;
        var choice = new NewProjectResult(new GenreEntry(rock.Name, rock), 120, KeyEntry.All[0], ArrangementMode.Sections);
        using var studio = new TestStudio();
        studio.Projects.LoadProject(ProjectStore.ResolveStartupProject(new StartupNewProject(choice), catalog.Genres, catalog.Patterns));
        var library = new InstrumentLibrary(catalog.Options, studio.Audio.KiwiSynthManager);
        var matcher = new InstrumentMatcher(library);
        // Instruments come only from the library built on the catalog's instruments folder and the
        // built-in synth, so every track must resolve to it.
        await new InstrumentTrackLoader(studio.Projects, new GenreProjectSetup(matcher, catalog.Patterns), matcher, library,
            studio.Audio.InstrumentLoader).LoadInstrumentsAsync(rock);

        // Each track rendered alone: the kit plays its pattern, the others a note written into the verse.
        foreach (var track in studio.Project.Tracks)
        {
            Assert.StartsWith("synth:kiwisynth:", track.InstrumentId);
            (track.Placements[1].Pattern as Pattern)?.AddNote(new NoteEvent(Note.FromMidi(52), 0, 480));
            // Solo on this track only, so the export carries its sound and nothing else.
            studio.Project.Tracks.ForEach(t => t.Solo = t == track);
            var wav = PlaybackEngineTests.Export(studio, AudioExportFormat.Wav, exportAll: false);
            // A peak above 1000 counts as audible. The track name is the failure message.
            Assert.True(PlaybackEngineTests.WavPeak(wav) > 1000, track.Name);
            // Each export is deleted before the next track is rendered.
            File.Delete(wav);
        }
    });
}
