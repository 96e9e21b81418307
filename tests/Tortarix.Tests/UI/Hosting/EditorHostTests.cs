using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Tortarix.Audio.Effects;
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Model;
using Tortarix.Projects;
using Tortarix.Sequencer.Midi;
using Tortarix.Projects.Serialization;
using Tortarix.Tests.Audio;
using Tortarix.Tests.UI.Studio;
using Tortarix.Theory.Core;
using Tortarix.UI.Studio.Projects;
using Tortarix.UI.Studio.Startup;
using Xunit;

namespace Tortarix.Tests.UI.Hosting;

/// <summary>The editor host as the main window composes it, driven by the composition service's selection.</summary>
[Collection("Native host")]
public class EditorHostTests(StandInCatalog catalog) : IClassFixture<StandInCatalog>
{
    [Fact]
    public Task SelectingATrack_ShowsTheEditorForItsType_WhichLoadsTheTracksSection() => UiSession.Run(() =>
    {
        using var bench = new HostBench(("Keys", TrackType.Melodic), ("Beat", TrackType.Drums), ("Flute", TrackType.Wind));
        var host = bench.CreateHost(new AudioEffectService(bench.Studio.Audio.Host));
        var tracks = bench.Studio.Project.Tracks;
        var editors = new Control[] { host.PianoEditor, host.DrumPatternPicker, host.WindEditor };

        // The order visits every editor, and each selection changes the editor from the previous
        // one.
        foreach (var i in new[] { 1, 2, 0 })
        {
            bench.Studio.Composition.SelectTrack(tracks[i]);
            Assert.Same(editors[i], host.ActiveEditor);
            // Only the active editor is attached to the window; the others have no top level.
            Assert.All(editors, e => Assert.Equal(ReferenceEquals(e, editors[i]), TopLevel.GetTopLevel(e) == bench.Window));
            // The wind editor shows the same pattern object the composition service holds.
            if (i == 2) Assert.Same(bench.Studio.Composition.CurrentData, host.WindEditor.WindPattern);
        }
    });

    [Fact]
    public Task ASwitch_AppliesTheTracksEffectChainWithTheSectionsOverrides() => UiSession.Run(() =>
    {
        using var bench = new HostBench(("Keys", TrackType.Melodic), ("Pad", TrackType.Melodic));
        var (native, record) = RecordingHost.Create();
        bench.CreateHost(new AudioEffectService(native));
        var pad = bench.Studio.Project.Tracks[1];
        // Track id 7 lets the recorded SetEffectParam calls be filtered to the pad.
        pad.NativeTrackId = 7;
        var sections = bench.Studio.Project.Structure.Sections;
        pad.EffectStore.Set(AudioEffectSlot.Reverb, new AudioEffectSettings { Slot = AudioEffectSlot.Reverb, Enabled = true });
        // The verse placement is found by the verse's start tick in song time.
        var verse = pad.GetPlacementAt(bench.Studio.Composition.SectionStartTick(sections[1]))!;
        verse.Effects.Set(AudioEffectSlot.Reverb, new AudioEffectSettings { Slot = AudioEffectSlot.Reverb, Enabled = false });
        verse.Effects.Set(AudioEffectSlot.Delay, new AudioEffectSettings { Slot = AudioEffectSlot.Delay, Enabled = true });
        // Reads the last value sent for the slot's parameter on track 7: argument 0 is the track,
        // 1 the parameter (slot * 16), 2 the value.
        float Enabled(AudioEffectSlot slot) => (float)record.Of("SetEffectParam").Last(a => (int)a[0]! == 7 && (int)a[1]! == (int)slot * 16)[2]!;

        // The verse turns the track's reverb off and a delay on; the chorus has only the track's chain.
        bench.Studio.Composition.OpenEditor(sections[1], pad);
        Assert.Equal((0f, 1f, 0f), (Enabled(AudioEffectSlot.Reverb), Enabled(AudioEffectSlot.Delay), Enabled(AudioEffectSlot.Chorus)));
        bench.Studio.Composition.SelectSection(sections[2]);
        // Section 2 has no overrides, so the track's chain applies: reverb on, delay off.
        Assert.Equal((1f, 0f), (Enabled(AudioEffectSlot.Reverb), Enabled(AudioEffectSlot.Delay)));
    });

    [Fact]
    public Task AFreeFormProjectsFirstDrawnNote_LandsInAClipThatIsSavedAndPlayed() => UiSession.Run(() =>
    {
        using var bench = new HostBench();
        var host = bench.CreateHost(new AudioEffectService(bench.Studio.Audio.Host));
        var rock = catalog.Genres.FindByName("Rock")!;
        // A free-form project; after one drawn note the track must hold exactly one placement.
        var choice = new NewProjectResult(new GenreEntry(rock.Name, rock), 120, KeyEntry.All[0], ArrangementMode.FreeForm);
        bench.Studio.Projects.LoadProject(ProjectStore.ResolveStartupProject(new StartupNewProject(choice), catalog.Genres, catalog.Patterns));

        var grid = host.PianoEditor.Grid;
        // Centring on 64 before the frame renders puts row 64 on screen.
        grid.NoteGrid.PendingCenterMidi = 64;
        // The rendered frame settles layout and the viewport, which the point conversion needs.
        bench.Window!.CaptureRenderedFrame();
        // 3 px right of tick 0, halfway down row 64.
        var at = grid.NoteGrid.TranslatePoint(new Point(grid.Viewport.TickToX(0) + 3, grid.Viewport.MidiToY(64) + grid.Viewport.RowHeight / 2), bench.Window!)!.Value;
        bench.Window!.MouseDown(at, MouseButton.Left);
        bench.Window.MouseUp(at, MouseButton.Left);

        // Saved and opened again, the note is in the track's clip and in what play schedules.
        bench.Studio.Projects.LoadProject(ProjectSerializer.Deserialize(ProjectSerializer.Serialize(bench.Studio.Project), catalog.Genres));
        var clip = (Pattern)Assert.Single(bench.Studio.Project.Tracks[0].Placements).Pattern;
        Assert.Equal(64, Assert.Single(clip.Events).MidiNote);
        // The schedule from tick 0 must contain the drawn note.
        Assert.Contains(bench.Studio.Audio.Sequencer.BuildSchedule(0, []), e => e.Event is MidiEvent.Note { MidiNote: 64 });
    });

    [Fact]
    public Task AfterANewProjectInAnotherKey_TypedDegreeOneIsItsTonic() => UiSession.Run(() =>
    {
        using var bench = new HostBench(("Keys", TrackType.Melodic));
        var host = bench.CreateHost(new AudioEffectService(bench.Studio.Audio.Host));
        // KeyEntry.All is indexed here by pitch class; the test relies on that entry being D
        // major.
        var dMajor = KeyEntry.All[(int)PitchClass.D];
        var choice = new NewProjectResult(new GenreEntry("No Genre", null), 100, dMajor, ArrangementMode.Sections);
        bench.Studio.Projects.LoadProject(ProjectStore.ResolveStartupProject(new StartupNewProject(choice), catalog.Genres, catalog.Patterns));

        // Degree one must resolve against the newly loaded key, giving D rather than C.
        Assert.True(host.PianoEditor.HandleKeyDown(new KeyEventArgs { Key = Key.D1 }));
        var typed = ((Pattern)bench.Studio.Project.Tracks[0].Placements[0].Pattern).Events;
        Assert.Equal(PitchClass.D, Assert.Single(typed).Note.Pitch);
    });
}
