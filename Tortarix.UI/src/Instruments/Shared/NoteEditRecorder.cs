using Avalonia.Input;
using Avalonia.Interactivity;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Instruments.Piano;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The undo history of one note grid. It records the grid's own note events (drawn, moved,
/// resized, removed notes) and the commands editors hand it through <see cref="Record"/>; each
/// entry keeps the pattern it changed, so undo after a track switch still reverts the right one.
/// One pointer gesture on the grid (press to release) is one step, and so is a group
/// (<see cref="BeginGroup"/>…<see cref="EndGroup"/>); grid edits made between gestures, such as a
/// context-menu action, form one step until the next gesture.
/// </summary>
internal sealed class NoteEditRecorder
{
    private readonly NoteGrid _grid;
    private readonly Stack<Entry> _undo = new();
    private Entry? _open;
    private int _groupDepth;
    private int _suppress;

    public NoteEditRecorder(NoteGrid grid)
    {
        _grid = grid;
        grid.NoteAdded += n => Append(new AddNoteCommand(n));
        grid.NoteRemoved += n => Append(new PartialReplaceCommand([n], []));
        grid.NoteModified += (before, after) => Append(new BatchReplaceCommand([before], [after]));
        grid.AddHandler(InputElement.PointerPressedEvent, (_, _) => Close(), RoutingStrategies.Tunnel, true);
        grid.AddHandler(InputElement.PointerReleasedEvent, (_, _) => Close(), RoutingStrategies.Bubble, true);
    }

    /// <summary>Stores an edit the caller has already applied.</summary>
    public void Record(IUndoCommand command)
    {
        if (_groupDepth > 0)
        {
            Append(command);
            return;
        }
        _open = null;
        Append(command);
        _open = null;
    }

    /// <summary>Runs an edit whose grid events must not be recorded (the caller records it itself).</summary>
    public void RunUndoRedo(Action action)
    {
        _suppress++;
        try { action(); }
        finally { _suppress--; }
    }

    public void Undo()
    {
        _open = null;
        if (!_undo.TryPop(out var entry)) return;
        RunUndoRedo(entry.Undo);
        _grid.Interaction.ClearSelection();
        _grid.InvalidateVisual();
    }

    public void BeginGroup()
    {
        if (_groupDepth++ == 0) _open = null;
    }

    public void EndGroup()
    {
        if (_groupDepth > 0 && --_groupDepth == 0) _open = null;
    }

    private void Close()
    {
        if (_groupDepth == 0) _open = null;
    }

    private void Append(IUndoCommand command)
    {
        if (_suppress > 0 || _grid.Pattern is not { } pattern) return;
        if (_open is null || _open.Pattern != pattern)
        {
            _open = new Entry(pattern);
            _undo.Push(_open);
        }
        _open.Commands.Add(command);
    }

    private sealed class Entry(Pattern pattern)
    {
        public Pattern Pattern { get; } = pattern;
        public List<IUndoCommand> Commands { get; } = [];

        public void Undo()
        {
            for (var i = Commands.Count - 1; i >= 0; i--)
                Commands[i].Undo(Pattern);
        }
    }
}
