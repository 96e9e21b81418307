using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.UI.Instruments.Shared;

namespace Tortarix.UI.Instruments.Piano;

/// <summary>
/// Copy, paste and duplicate of the shared selection. The clipboard is one for the whole program,
/// so notes copied in one editor paste into another; it holds the notes with starts relative to the
/// earliest of them. Pasted and duplicated notes are clamped into <see cref="PlayableRange"/> and
/// become the selection.
/// </summary>
internal sealed class NoteClipboard
{
    private static NoteEvent[] _clipboard = [];
    private readonly NoteSelection _selection;

    public NoteClipboard(NoteSelection selection) => _selection = selection;

    /// <summary>(-1, -1) until the view publishes a range; then pitches are kept inside it.</summary>
    public (int Min, int Max) PlayableRange { get; set; } = (-1, -1);

    public void CopyToClipboard()
    {
        var selected = Selected();
        if (selected.Length == 0) return;
        var start = selected.Min(n => n.StartTick);
        _clipboard = selected.Select(n => n with { StartTick = n.StartTick - start }).ToArray();
    }

    /// <summary>Copies the selection to just after its own end and returns the copies.</summary>
    public NoteEvent[] DuplicateSelected(Pattern pattern)
    {
        var selected = Selected();
        if (selected.Length == 0) return [];
        var offset = selected.Max(n => n.EndTick) - selected.Min(n => n.StartTick);
        return Insert(pattern, selected.Select(n => n with { StartTick = n.StartTick + offset }));
    }

    public NoteEvent[] PasteFromClipboard(Pattern pattern, long insertTick) =>
        Insert(pattern, _clipboard.Select(n => n with { StartTick = n.StartTick + insertTick }));

    private NoteEvent[] Insert(Pattern pattern, IEnumerable<NoteEvent> notes)
    {
        var added = notes.Select(Clamp).ToArray();
        foreach (var n in added)
            pattern.AddNote(n);
        if (added.Length > 0)
            _selection.SelectNotes(added);
        return added;
    }

    private NoteEvent Clamp(NoteEvent note)
    {
        var (min, max) = PlayableRange;
        if (min < 0 || (note.MidiNote >= min && note.MidiNote <= max)) return note;
        return note with { Note = Note.FromMidi(Math.Clamp(note.MidiNote, min, max)) };
    }

    private NoteEvent[] Selected() =>
        _selection.SelectedNotes.Count > 0 ? _selection.SelectedNotes.OrderBy(n => n.StartTick).ToArray()
        : _selection.SelectedNote is { } single ? [single] : [];
}
