using Avalonia.Input;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Instruments.Piano;
using Tortarix.UI.Playback.Engine;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The piano roll's keys. Nothing in the program fixes them, so they are chosen here:
/// <list type="bullet">
/// <item>Enter plays this track solo from the playback cursor (again to stop); [ and ] halve and
/// double the draw length; Z and X step the typing octave — these work on an empty editor too;</item>
/// <item>1–7 enter the key's scale degrees at the insert cursor through <see cref="KeyboardHintBar.Enter"/>
/// (a chord when the hint bar resolves one); the flow pad gets Ctrl+1–9, and the digits this
/// handler passes on (8 and 9, every digit while there is no pattern);</item>
/// <item>arrows move the selection (Up/Down a semitone, Ctrl+Up/Down an octave, Left/Right by the
/// draw length) or, with nothing selected, the keyboard cursor; Shift+arrows extend the selection;
/// Alt+Left/Right resize by a sixteenth, Ctrl+Left/Right step the length through the preset
/// lengths, Ctrl+Shift+Left/Right resize every note;</item>
/// <item>Tab/Shift+Tab select the next/previous note in time, PageUp/PageDown in pitch; Escape
/// clears; Delete removes the selection (the column at the keyboard cursor without one); S splits;</item>
/// <item>Ctrl+A selects all, Ctrl+C copies, Ctrl+V pastes at the keyboard cursor or else the
/// playback cursor, Ctrl+D duplicates.</item>
/// </list>
/// Each key's edit is one undo step.
/// </summary>
internal sealed class EditorKeyboardHandler
{
    private const long Sixteenth = SequencerClock.SixteenthNote;
    private readonly NoteGrid _grid;
    private readonly TransportService _transport;
    private readonly Func<Track?> _track;
    private readonly KeyboardHintBar _hintBar;
    private readonly NoteEditRecorder _recorder;
    private readonly PianoRollViewport _viewport;

    public EditorKeyboardHandler(NoteGrid grid, TransportService transport, Func<Track?> track,
        KeyboardHintBar hintBar, NoteEditRecorder recorder, PianoRollViewport viewport)
    {
        _grid = grid;
        _transport = transport;
        _track = track;
        _hintBar = hintBar;
        _recorder = recorder;
        _viewport = viewport;
    }

    /// <summary>Notes this handler put into the pattern (typed, pasted, split halves).</summary>
    public event Action<NoteEvent>? NoteAdded;

    /// <summary>Notes this handler took out of the pattern other than through the grid's own events (split notes).</summary>
    public event Action<NoteEvent>? NoteDeleted;

    /// <summary>A typed scale degree went in through the hint bar, which put the notes in itself.</summary>
    public event Action? DegreeEntered;

    public bool Handle(KeyEventArgs e, Pattern? pattern, Action updateSnapLabel, Action syncStrips)
    {
        var mods = e.KeyModifiers;
        switch (e.Key)
        {
            case Key.Enter when mods == KeyModifiers.None:
                if (_track() is { } track) _transport.ToggleTrackSolo(track, _grid.PlaybackCursorTick);
                return true;
            case Key.OemOpenBrackets or Key.OemCloseBrackets when mods == KeyModifiers.None:
                _grid.DrawDuration = e.Key == Key.OemOpenBrackets
                    ? SequencerClock.NextSmallerDuration(_grid.DrawDuration)
                    : SequencerClock.NextLargerDuration(_grid.DrawDuration);
                updateSnapLabel();
                return true;
            case Key.Z or Key.X when mods == KeyModifiers.None:
                _hintBar.Octave += e.Key == Key.X ? 1 : -1;
                return true;
        }
        if (pattern is null) return false;

        _recorder.BeginGroup();
        try
        {
            if (!Edit(e.Key, mods, pattern)) return false;
        }
        finally
        {
            _recorder.EndGroup();
        }
        _grid.InvalidateVisual();
        syncStrips();
        return true;
    }

    private bool Edit(Key key, KeyModifiers mods, Pattern pattern)
    {
        var interaction = _grid.Interaction;
        var ctrl = mods.HasFlag(KeyModifiers.Control);
        var shift = mods.HasFlag(KeyModifiers.Shift);
        var alt = mods.HasFlag(KeyModifiers.Alt);
        var hasSelection = interaction.SelectedNotes.Count > 0 || interaction.SelectedNote.HasValue;
        var step = key is Key.Left or Key.Up ? -1 : 1;

        switch (key)
        {
            case >= Key.D1 and <= Key.D7 when mods == KeyModifiers.None:
                _hintBar.Enter(key - Key.D1 + 1);
                DegreeEntered?.Invoke();
                return true;
            case >= Key.NumPad1 and <= Key.NumPad7 when mods == KeyModifiers.None:
                _hintBar.Enter(key - Key.NumPad1 + 1);
                DegreeEntered?.Invoke();
                return true;
            case Key.Escape:
                interaction.ClearSelection();
                return true;
            case Key.A when ctrl:
                interaction.SelectAll(pattern);
                return true;
            case Key.C when ctrl:
                interaction.CopyToClipboard();
                return true;
            case Key.V when ctrl:
                var at = interaction.NavCursorTick ?? _grid.PlaybackCursorTick;
                if (_grid.AllowsInsertAt(at, 1)) Added(interaction.PasteFromClipboard(pattern, at));
                return true;
            case Key.D when ctrl:
                Added(interaction.DuplicateSelected(pattern));
                return true;
            case Key.Delete or Key.Back:
                if (hasSelection) interaction.DeleteSelected(pattern);
                else if (interaction.NavCursorTick is { } column) interaction.DeleteColumn(pattern, column);
                return true;
            case Key.S when mods == KeyModifiers.None:
                var (replaced, replacements) = interaction.SplitSelectedNotes(pattern);
                if (replaced.Length == 0) return true;
                _recorder.Record(new PartialReplaceCommand(replaced, replacements));
                foreach (var n in replaced) NoteDeleted?.Invoke(n);
                foreach (var n in replacements) NoteAdded?.Invoke(n);
                return true;
            case Key.Tab:
                interaction.SelectAdjacentNote(pattern, shift ? -1 : 1);
                return true;
            case Key.PageUp or Key.PageDown:
                interaction.SelectNoteByPitch(pattern, key == Key.PageUp ? 1 : -1);
                return true;
            case Key.Left or Key.Right when ctrl && shift:
                interaction.ResizeAllNotes(pattern, step * Sixteenth);
                return true;
            case Key.Left or Key.Right when ctrl:
                interaction.SnapResizeSelectedNotes(pattern, step);
                return true;
            case Key.Left or Key.Right when alt:
                interaction.ResizeSelectedNote(pattern, step * Sixteenth);
                return true;
            case Key.Left or Key.Right when shift:
                interaction.ExtendSelectionByTime(pattern, step);
                return true;
            case Key.Up or Key.Down when shift:
                interaction.ExtendSelectionByPitch(pattern, -step);
                return true;
            case Key.Left or Key.Right:
                if (hasSelection) interaction.MoveSelectedNote(pattern, 0, step * _grid.DrawDuration);
                else interaction.StepNavCursor(step * _grid.DrawDuration, 0, pattern);
                if (interaction.NavCursorTick is { } tick) _viewport.EnsureTickVisible(tick, _grid.Bounds.Width);
                return true;
            case Key.Up or Key.Down:
                var semitones = -step * (ctrl ? 12 : 1);
                if (hasSelection) interaction.MoveSelectedNote(pattern, semitones, 0);
                else interaction.StepNavCursor(0, semitones, pattern);
                return true;
            default:
                return false;
        }
    }

    private void Added(NoteEvent[] notes)
    {
        if (notes.Length == 0) return;
        _recorder.Record(new BatchAddCommand(notes));
        foreach (var n in notes) NoteAdded?.Invoke(n);
    }
}
