using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;
using Tortarix.UI.Instruments.Shared;
using Xunit;

namespace Tortarix.Tests.UI.Piano;

/// <summary>
/// The piano roll as the melodic editors host it: the grid panel on the track's section pattern,
/// with the undo recorder and the keyboard handler, driven by pointer events on the note grid.
/// </summary>
public class PianoRollTests
{
    [Fact]
    public Task Notes_AreDrawnMovedResizedAndDeleted_AndEachEditUndoesInOneStep() => UiSession.Run(() =>
    {
        using var roll = new Roll();
        // A click on an empty cell draws a 480-tick note there: (60, 0, 480).
        roll.Click(roll.At(0, 60));
        // Dragging from inside the note moves it 960 ticks later and 4 semitones up: (64, 960,
        // 480).
        roll.Drag(roll.At(240, 60), roll.At(1200, 64));
        // Grabbing just inside the right edge resizes. Moving the end from 1440 to 1920 gives a
        // duration of 960.
        roll.Drag(roll.AtEnd(960, 480, 64), roll.AtEnd(960, 960, 64));
        // Delete acts on the selection, which still holds the edited note.
        roll.Key(Key.Delete);
        Assert.Empty(roll.Pattern.Events);

        // Undo walks back in reverse order: delete, resize, move, draw, one step each.
        var expected = new[] { (64, 960L, 960L), (64, 960L, 480L), (60, 0L, 480L) };
        foreach (var (midi, start, duration) in expected)
        {
            roll.Recorder.Undo();
            var note = Assert.Single(roll.Pattern.Events);
            Assert.Equal((midi, start, duration), (note.MidiNote, note.StartTick, note.DurationTicks));
        }
        roll.Recorder.Undo();
        Assert.Empty(roll.Pattern.Events);
    });

    [Fact]
    public Task RubberBandSelection_IsCopiedAndPastedAtThePlaybackCursor() => UiSession.Run(() =>
    {
        using var roll = new Roll();
        roll.Click(roll.At(0, 60));
        roll.Click(roll.At(480, 64));
        // The Ctrl-drag starts on an empty cell, so it rubber-bands instead of moving. The box
        // from (1440, 67) to (0, 59) covers both notes.
        roll.Drag(roll.At(1440, 67), roll.At(0, 59), KeyModifiers.Control);
        Assert.Equal(2, roll.Grid.Interaction.SelectedNotes.Count);

        roll.Key(Key.C, KeyModifiers.Control);
        // Paste lands at the cursor and keeps the 480-tick offset between the notes, giving 1920
        // and 2400.
        roll.Grid.PlaybackCursorTick = SequencerClock.TicksPerBar;
        roll.Key(Key.V, KeyModifiers.Control);

        // Pasted notes are expected after the two originals in event order.
        var pasted = roll.Pattern.Events.Skip(2).Select(n => (n.MidiNote, n.StartTick)).OrderBy(n => n.StartTick);
        Assert.Equal([(60, 1920L), (64, 2400L)], pasted);
        Assert.Equal(2, roll.Grid.Interaction.SelectedNotes.Count);
        // The whole paste undoes in one step.
        roll.Recorder.Undo();
        Assert.Equal(2, roll.Pattern.Events.Count);
    });

    [Fact]
    public Task ContextMenu_ConvertsTheNoteToAChord_UndoneAsOneEdit() => UiSession.Run(() =>
    {
        using var roll = new Roll();
        // D (62) as a minor chord becomes D, F, A: 62, 65, 69.
        roll.Click(roll.At(0, 62));
        ContextMenu? menu = null;
        void Opened(object? sender, RoutedEventArgs e) => menu = (ContextMenu)sender!;
        // A class handler catches the context menu as it opens. Disposing it removes the handler
        // for later tests.
        using var _ = MenuBase.OpenedEvent.AddClassHandler<ContextMenu>(Opened);
        roll.Click(roll.At(0, 62), right: true);

        var toChord = menu!.Items.OfType<MenuItem>().Single(i => Equals(i.Header, "To Chord"));
        toChord.Items.OfType<MenuItem>().Single(i => Equals(i.Header, "Minor")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        menu.Close();

        Assert.Equal([62, 65, 69], roll.Pattern.Events.Select(n => n.MidiNote).Order());
        Assert.Equal(3, roll.Grid.Interaction.SelectedNotes.Count);
        roll.Recorder.Undo();
        Assert.Equal(62, Assert.Single(roll.Pattern.Events).MidiNote);
    });

    /// <summary>
    /// The grid panel of the first track's first section, laid out in a window that is never shown
    /// (so nothing renders: the overlay services of other areas are not part of these tests).
    /// </summary>
    private sealed class Roll : IDisposable
    {
        private readonly TestStudio _studio = new(("Keys", TrackType.Melodic));
        private readonly Window _window;
        private readonly EditorKeyboardHandler _keys;
        /// <summary>
        /// One mouse pointer serves every event, so press, move and release form a single gesture.
        /// </summary>
        private readonly Pointer _mouse = new(Pointer.GetNextFreeId(), PointerType.Mouse, true);

        public Roll()
        {
            Panel = new EditorGridPanel(_studio.Audio.MidiOutput, new EditorServices { NoteEffects = new NoteEffectService() })
            {
                CurrentKey = MusicalKey.CMajor,
            };
            Recorder = new NoteEditRecorder(Grid);
            _keys = new EditorKeyboardHandler(Grid, _studio.Transport, () => _studio.Composition.CurrentTrack,
                Panel.HintBar, Recorder, Panel.Viewport);
            _window = new Window { Content = Panel };
            // Layout without showing the window gives the grid its bounds, which the coordinate
            // conversions need.
            _window.Measure(new Size(900, 600));
            _window.Arrange(new Rect(0, 0, 900, 600));
            Pattern = Assert.IsType<Pattern>(_studio.Composition.CurrentData);
            Panel.Pattern = Pattern;
            // Centres the rows on MIDI 64, around which the tests' pitches 59 to 67 lie.
            Panel.Viewport.CenterOnMidi(64, Grid.Bounds.Height);
        }

        public EditorGridPanel Panel { get; }
        public Tortarix.UI.Instruments.Piano.NoteGrid Grid => Panel.NoteGrid;
        public NoteEditRecorder Recorder { get; }
        public Pattern Pattern { get; }

        /// <summary>A point a little inside the start of the cell at (tick, pitch), in window coordinates.</summary>
        public Point At(long tick, int midi) => ToWindow(Panel.Viewport.TickToX(tick) + 3, midi);

        /// <summary>A point just inside the right edge of a note.</summary>
        public Point AtEnd(long start, long duration, int midi) => ToWindow(Panel.Viewport.TickToX(start + duration) - 2, midi);

        public void Click(Point at, bool right = false)
        {
            Press(at, KeyModifiers.None, right);
            Release(at, KeyModifiers.None, right);
        }

        public void Drag(Point from, Point to, KeyModifiers modifiers = KeyModifiers.None)
        {
            Press(from, modifiers);
            // The move carries the left button as held, so the grid treats it as a drag.
            Grid.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, Grid, _mouse, _window, to, 0,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.Other), modifiers));
            Release(to, modifiers);
        }

        /// <summary>
        /// Fails if the handler did not consume the key.
        /// </summary>
        public void Key(Key key, KeyModifiers modifiers = KeyModifiers.None) =>
            Assert.True(_keys.Handle(new KeyEventArgs { Key = key, KeyModifiers = modifiers }, Pattern, () => { }, () => { }));

        public void Dispose() => _studio.Dispose();

        /// <summary>
        /// Half a row height down lands on the vertical middle of the pitch's row.
        /// </summary>
        private Point ToWindow(double x, int midi) =>
            Grid.TranslatePoint(new Point(x, Panel.Viewport.MidiToY(midi) + Panel.Viewport.RowHeight / 2), _window)!.Value;

        private void Press(Point at, KeyModifiers modifiers, bool right = false) =>
            Grid.RaiseEvent(new PointerPressedEventArgs(Grid, _mouse, _window, at, 0,
                new PointerPointProperties(right ? RawInputModifiers.RightMouseButton : RawInputModifiers.LeftMouseButton,
                    right ? PointerUpdateKind.RightButtonPressed : PointerUpdateKind.LeftButtonPressed), modifiers));

        private void Release(Point at, KeyModifiers modifiers, bool right = false) =>
            Grid.RaiseEvent(new PointerReleasedEventArgs(Grid, _mouse, _window, at, 0,
                new PointerPointProperties(RawInputModifiers.None,
                    right ? PointerUpdateKind.RightButtonReleased : PointerUpdateKind.LeftButtonReleased), modifiers,
                right ? MouseButton.Right : MouseButton.Left));
    }
}
