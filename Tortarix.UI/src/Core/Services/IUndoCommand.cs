using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Core.Services;

/// <summary>
/// One reversible edit applied to a pattern; Undo takes the same pattern Execute changed.
/// </summary>
internal interface IUndoCommand
{
    void Execute(Pattern pattern);
    void Undo(Pattern pattern);
}

/// <summary>Adds one note; undo removes it.</summary>
internal sealed class AddNoteCommand(NoteEvent note) : IUndoCommand
{
    public void Execute(Pattern pattern) => pattern.AddNote(note);
    public void Undo(Pattern pattern) => pattern.RemoveNote(note);
}

/// <summary>Adds several notes as one edit; undo removes them.</summary>
internal sealed class BatchAddCommand(NoteEvent[] notes) : IUndoCommand
{
    public void Execute(Pattern pattern)
    {
        foreach (var n in notes) pattern.AddNote(n);
    }

    public void Undo(Pattern pattern)
    {
        foreach (var n in notes) pattern.RemoveNote(n);
    }
}

/// <summary>Replaces each note of <c>before</c> by the note at the same index of <c>after</c>.</summary>
internal sealed class BatchReplaceCommand(NoteEvent[] before, NoteEvent[] after) : IUndoCommand
{
    public void Execute(Pattern pattern)
    {
        for (var i = 0; i < before.Length; i++) pattern.ReplaceNote(before[i], after[i]);
    }

    public void Undo(Pattern pattern)
    {
        for (var i = before.Length - 1; i >= 0; i--) pattern.ReplaceNote(after[i], before[i]);
    }
}

/// <summary>Removes some notes and adds others as one edit; undo restores the removed ones.</summary>
internal sealed class PartialReplaceCommand(NoteEvent[] removed, NoteEvent[] added) : IUndoCommand
{
    public void Execute(Pattern pattern)
    {
        foreach (var n in removed) pattern.RemoveNote(n);
        foreach (var n in added) pattern.AddNote(n);
    }

    public void Undo(Pattern pattern)
    {
        foreach (var n in added) pattern.RemoveNote(n);
        foreach (var n in removed) pattern.AddNote(n);
    }
}
