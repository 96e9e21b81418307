using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;
using Tortarix.Tests.UI.Song;
using Tortarix.UI.Instruments.Wind;
using Xunit;

namespace Tortarix.Tests.UI.Hosting;

public class WindEditorTests
{
    [Fact]
    public Task NotesDrawnIntoTheGridBecomePhrases_WithATransitionAndABend() => UiSession.Run(() =>
    {
        using var bench = new HostBench(("Flute", TrackType.Wind));
        var studio = bench.Studio;
        var editor = new WindEditor(studio.Projects, studio.Composition, studio.Transport, studio.Audio.MidiOutput, bench.Patterns,
            bench.Library, bench.Capabilities, studio.Audio.InstrumentLoader, bench.Services);
        editor.Subscribe(studio.Bus);
        var dock = new DockPanel();
        DockPanel.SetDock(editor.SoundDesignContent, Dock.Bottom);
        dock.Children.Add(editor.SoundDesignContent);
        dock.Children.Add(editor);
        var window = SongUi.Show(dock);
        studio.Composition.OpenEditor(studio.Project.Structure.Sections[1], studio.Project.Tracks[0]);
        var pattern = Assert.IsType<WindPattern>(studio.Composition.CurrentData);
        var grid = editor.Grid.NoteGrid;
        var viewport = editor.Grid.Viewport;
        grid.PendingCenterMidi = 76;
        window.CaptureRenderedFrame();
        editor.DrawDuration = 480;
        void Click(Control on, double x, double y)
        {
            var at = on.TranslatePoint(new Point(x, y), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }
        void Draw(long tick, int midi) => Click(grid, viewport.TickToX(tick) + 3, viewport.MidiToY(midi) + viewport.RowHeight / 2);

        // Three notes make one phrase; after Esc the next note opens a second one.
        Draw(0, 72);
        Draw(480, 74);
        Draw(960, 76);
        editor.HandleKeyDown(new KeyEventArgs { Key = Key.Escape });
        Draw(1920, 79);
        Assert.Equal([[(72, 0L), (74, 480L), (76, 960L)], [(79, 1920L)]],
            pattern.Phrases.Select(p => p.Notes.Select(n => (n.MidiNote, n.StartTick)).ToArray()));

        // Undo takes the last note out of the grid on screen and out of its phrase.
        editor.Undo();
        Assert.Single(pattern.Phrases);
        Assert.DoesNotContain(editor.Grid.Pattern!.Events, n => n.MidiNote == 79);

        // A click between the first two notes steps their transition from tongued to accented;
        // a press high on the bend lane bends up there.
        Click(editor.ArticulationStrip, viewport.TickToX(480), 15);
        Assert.Equal([WindArticulationType.Accent, WindArticulationType.Tongue], pattern.Phrases[0].Transitions);
        Click(editor.BendLane, viewport.TickToX(1440), 4);
        var bend = Assert.Single(pattern.BendEvents);
        Assert.InRange(bend.Tick, 1430, 1450);
        Assert.True(bend.Value > 6000);
        window.Close();
    });
}
