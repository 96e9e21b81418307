/*
 * Drives the bowed-strings editor's view model and neck view against a test studio. The first test
 * adds notes through the view model and reads the results back from the pattern and from the MIDI
 * it builds for playback. The second sets the neck view's playhead and compares rendered frames.
 */
using Avalonia.Headless;
using Microsoft.Extensions.Options;
using Tortarix.Catalog;
using Tortarix.Catalog.Patterns;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;
using Tortarix.Theory.Core;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Instruments.Strings;
using Xunit;

namespace Tortarix.Tests.UI.Instruments;

public class StringsEditorTests
{
    /// <summary>
    /// Each call gives the same fixed values apart from pitch class and start, so notes placed 960
    /// ticks apart follow one another.
    /// </summary>
    private static NoteEvent At(PitchClass pitch, long start) => new(new Note(pitch, 3), start, 960, 0.8f);

    [Fact]
    public Task Strings_BowStrokesKeepTheirBowingAndDynamicsIntoPlayback() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Cellos", TrackType.BowedStrings));
        var cellos = studio.Project.Tracks[0];
        var verse = studio.Project.Structure.Sections[1];
        var pattern = (BowedStringsPattern)cellos.GetPlacementAt(studio.Composition.SectionStartTick(verse))!.Pattern;
        // The pattern store gets a folder under the temp path that this test never fills.
        var patterns = new PatternStore(Options.Create(new CatalogOptions { PatternsPath = Path.Combine(Path.GetTempPath(), "tortarix-no-patterns") }));
        var vm = new StringsEditorViewModel(studio.Projects, studio.Composition, patterns, new HarmonicChordStripService(studio.Bus, studio.Projects));
        // Apply binds the view model to this track, section and pattern; the asserts below read
        // `pattern` itself, so the edits must land on that same instance.
        vm.Apply(cellos, verse, pattern);

        // The first note opens a down-bow stroke; the second joins it; a new selection opens the next, up-bow.
        vm.AddNoteToStroke(At(PitchClass.C, 0));
        vm.AddNoteToStroke(At(PitchClass.E, 960));
        // One cycle of stroke 0's first transition gives Accent, as the assert below expects.
        vm.CycleTransition(0, 0);
        vm.SetStrokeDynamics(0, DynamicLevel.P, DynamicLevel.F);
        // Clearing the selection makes the next note open a new stroke instead of joining stroke
        // 0.
        vm.SelectedStrokeIndex = -1;
        vm.AddNoteToStroke(At(PitchClass.G, 1920));

        Assert.Equal([BowDirection.DownBow, BowDirection.UpBow], pattern.Strokes.Select(s => s.Direction));
        Assert.Equal([BowingStyle.Accent], pattern.Strokes[0].Transitions);
        // CC 11 events up to tick 1920 cover the first stroke: C at 0 and E at 960, each 960 long.
        var swell = pattern.BuildMidiEvents().OfType<MidiEvent.ControlChange>().Where(c => c.Tick <= 1920 && c.Controller == 11).ToList();
        Assert.Equal(DynamicEnvelope.LevelToCC2(DynamicLevel.P), swell[0].Value);
        Assert.Equal(DynamicEnvelope.LevelToCC2(DynamicLevel.F), swell.Max(c => c.Value));

        // Removing a stroke's only note removes the stroke.
        vm.RemoveNote(pattern.Strokes[1].Notes[0]);
        Assert.Single(pattern.Strokes);
    });

    [Fact]
    public Task NeckView_ShowsTheBowOfTheStrokeAtThePlayhead_OnFiveStrings() => UiSession.Run(() =>
    {
        // Two strokes of opposite direction, starting at ticks 0 and 960.
        var pattern = new BowedStringsPattern("s", 1920);
        pattern.Strokes.Add(new BowStroke { StartTick = 0, Direction = BowDirection.DownBow });
        pattern.Strokes.Add(new BowStroke { StartTick = 960, Direction = BowDirection.UpBow });
        var neck = new StringNeckView { Pattern = pattern, OpenStrings = [28, 33, 38, 43, 48], StringLabels = ["C", "E", "A", "D", "G"] };
        var window = Song.SongUi.Show(neck, 600, 120);
        // Moves the playhead, then copies the whole rendered frame (RowBytes times height) into an
        // array so two frames can be compared byte for byte.
        byte[] Frame(long tick)
        {
            neck.PlayheadTick = tick;
            using var frame = window.CaptureRenderedFrame()!;
            using var buffer = frame.Lock();
            var bytes = new byte[buffer.RowBytes * buffer.Size.Height];
            System.Runtime.InteropServices.Marshal.Copy(buffer.Address, bytes, 0, bytes.Length);
            return bytes;
        }

        // The note lights the fifth string, the one it fits best; the arrow turns with the strokes.
        neck.SetActiveNotes([50]);
        // Tick 100 falls in the down-bow stroke and tick 1000 in the up-bow one, so the frames
        // differ only if the drawing follows the stroke at the playhead.
        Assert.NotEqual(Frame(100), Frame(1000));
        window.Close();
    });
}
