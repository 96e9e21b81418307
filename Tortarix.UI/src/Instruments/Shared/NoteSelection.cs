using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Shared note selection and cursor state for piano-roll views.
/// Manages single/multi selection, navigation cursor, and navigation commands.
/// Instruments can hook <see cref="SelectionChanged"/> to sync per-instrument selection state.
/// </summary>
internal sealed class NoteSelection
{
    /// <summary>
    /// ByTime orders by start and then pitch; ByPitch orders by pitch and then start, so equal keys
    /// have a fixed order.
    /// </summary>
    private enum NoteOrder { ByTime, ByPitch }

    /// <summary>Default lowest MIDI note (C-1) shown in the piano roll keyboard.</summary>
    internal const int DefaultLowestMidi = 0;

    /// <summary>Default keyboard range (128 MIDI notes, C-1 through G9).</summary>
    internal const int DefaultKeyCount = 128;

    public NoteEvent? SelectedNote { get; private set; }
    public HashSet<NoteEvent> SelectedNotes { get; } = new();
    public long? NavCursorTick { get; private set; }
    public int? NavCursorMidi { get; private set; }

    public event Action? SelectionChanged;

    public void ClearSelection()
    {
        SelectedNote = null;
        SelectedNotes.Clear();
        ClearNavCursor();
        SelectionChanged?.Invoke();
    }

    public void ClearNavCursor()
    {
        NavCursorTick = null;
        NavCursorMidi = null;
    }

    /// <summary>Raises <see cref="SelectionChanged"/>.</summary>
    internal void NotifySelectionChanged()
    {
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Selects the note nearest to the current navigation cursor (or playhead).
    /// Collapses any active multi-selection to a single note and consumes the cursor.
    /// </summary>
    public bool SelectAdjacentNote(Pattern pattern, int direction)
        => SelectAdjacent(pattern, NoteOrder.ByTime, direction);

    /// <summary>
    /// Selects the note nearest to the current navigation cursor by pitch (or playhead).
    /// Collapses any active multi-selection to a single note and consumes the cursor.
    /// </summary>
    public bool SelectNoteByPitch(Pattern pattern, int direction)
        => SelectAdjacent(pattern, NoteOrder.ByPitch, direction);

    public void SetSingleSelection(NoteEvent note)
    {
        SelectedNote = note;
        SelectedNotes.Clear();
        SelectedNotes.Add(note);
        ClearNavCursor();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Moves the keyboard navigation cursor by the given deltas.
    /// Horizontal movement always operates in ticks (no per-beat rounding) for uniform
    /// behavior across grid settings; navigating clears any active selection.
    /// </summary>
    public void StepNavCursor(long tickDelta, int midiDelta, Pattern? pattern = null)
    {
        long baseTick;
        int baseMidi;
        // NavCursorTick and NavCursorMidi are always set and cleared together, which makes the !
        // on NavCursorMidi hold.
        if (NavCursorTick is { } nTick)
        {
            baseTick = nTick;
            baseMidi = NavCursorMidi!.Value;
        }
        else if (SelectedNote is { } sn)
        {
            baseTick = sn.StartTick;
            baseMidi = sn.MidiNote;
        }
        else
        {
            // With no cursor and no selection the cursor starts at the insert point, at MIDI 72.
            baseTick = NoteSelection.GetInsertTick(pattern);
            baseMidi = 72;
        }

        // The tick is kept non-negative and the pitch is kept within the 0..127 MIDI range.
        NavCursorTick = Math.Max(0, baseTick + tickDelta);
        NavCursorMidi = Math.Clamp(baseMidi + midiDelta, 0, 127);
        // Moving the cursor drops the selection so that the next adjacent-select starts from the
        // cursor.
        SelectedNote = null;
        SelectedNotes.Clear();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Computes the tick where new notes should be inserted: after the last note
    /// (including trailing rest space).
    /// </summary>
    internal static long GetInsertTick(Pattern? pattern)
    {
        if (pattern == null || pattern.Events.Count == 0)
            return 0;
        // The insert point is the furthest note end, which need not be the last-starting note,
        // plus the pattern's trailing rest. Ends at 4 and 10 with a rest of 2 give 12.
        return pattern.Events.Max(n => n.StartTick + n.DurationTicks) + pattern.TrailingRestTicks;
    }

    /// <summary>
    /// Selects all notes in the pattern.
    /// </summary>
    public void SelectAll(Pattern pattern)
    {
        SelectedNotes.Clear();
        foreach (var note in pattern.Events)
            SelectedNotes.Add(note);
        SelectedNote = null;
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Selects all notes that have an effect override on the given slot.
    /// </summary>
    public void SelectByEffectSlot(Pattern pattern, AudioEffectSlot slot)
    {
        SelectedNotes.Clear();
        SelectedNote = null;
        // Effect overrides are looked up by event index, so this depends on EffectLayer indices
        // matching the order of pattern.Events.
        for (var i = 0; i < pattern.Events.Count; i++)
        {
            if (pattern.EffectLayer.GetOverrides(i).Any(o => o.Slot == slot))
                SelectedNotes.Add(pattern.Events[i]);
        }

        ClearNavCursor();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Sets a programmatic selection of multiple notes (e.g. from rubber-band drag).
    /// </summary>
    public void SelectNotes(IEnumerable<NoteEvent> notes)
    {
        SelectedNotes.Clear();
        foreach (var n in notes)
            SelectedNotes.Add(n);
        // HashSet has no defined order, so which note becomes the anchor is arbitrary among the
        // selected notes.
        SelectedNote = SelectedNotes.Count > 0
            ? SelectedNotes.Last()
            : null;
        ClearNavCursor();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Toggles a note's membership in the selection (Ctrl+click).
    /// </summary>
    public void ToggleInSelection(NoteEvent note)
    {
        if (SelectedNotes.Contains(note))
        {
            SelectedNotes.Remove(note);
            if (SelectedNote is { } sn && sn.Equals(note))
            {
                SelectedNote = SelectedNotes.Count > 0
                    ? SelectedNotes.Last()
                    : null;
            }
        }
        else
        {
            SelectedNotes.Add(note);
            SelectedNote = note;
        }

        ClearNavCursor();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Extends the current multi-note selection to include the neighbour of the anchor note
    /// in time order, in the given direction.
    /// </summary>
    public bool ExtendSelectionByTime(Pattern pattern, int direction)
        => ExtendSelection(pattern, NoteOrder.ByTime, direction);

    /// <summary>
    /// Pitch-axis equivalent of <see cref="ExtendSelectionByTime"/>. Direction follows MIDI-note order.
    /// </summary>
    public bool ExtendSelectionByPitch(Pattern pattern, int direction)
        => ExtendSelection(pattern, NoteOrder.ByPitch, direction);

    private static List<NoteEvent> Sorted(Pattern pattern, NoteOrder order) => order switch
    {
        NoteOrder.ByPitch => pattern.Events.OrderBy(n => n.MidiNote).ThenBy(n => n.StartTick).ToList(),
        _ => pattern.Events.OrderBy(n => n.StartTick).ThenBy(n => n.MidiNote).ToList(),
    };

    private bool ExtendSelection(Pattern pattern, NoteOrder order, int direction)
    {
        var sorted = Sorted(pattern, order);
        if (sorted.Count == 0)
            return false;

        // With no anchor, extending starts from the end of the sorted order matching the direction
        // and moves one step in from it.
        var anchor = SelectedNote ?? (direction >= 0 ? sorted[0] : sorted[^1]);
        var idx = sorted.IndexOf(anchor);
        // An anchor no longer in the pattern, for example one replaced by ripple, stops the
        // extension.
        if (idx < 0)
            return false;
        var target = idx + direction;
        if (target < 0 || target >= sorted.Count)
            return false;

        var nextNote = sorted[target];
        SelectedNote = nextNote;
        // Extension only adds; stepping back over a note already selected does not deselect it.
        if (!SelectedNotes.Contains(nextNote))
            SelectedNotes.Add(nextNote);
        ClearNavCursor();
        SelectionChanged?.Invoke();
        return true;
    }

    private bool SelectAdjacent(Pattern pattern, NoteOrder order, int direction)
    {
        var sorted = Sorted(pattern, order);
        if (sorted.Count == 0)
            return false;

        if (SelectedNote is null)
        {
            // The pitch cursor is widened to long so that one comparison axis serves both orders.
            long? at = order == NoteOrder.ByTime
                ? NavCursorTick
                : (NavCursorMidi is { } m ? m : (long?)null);
            if (at is { } axis)
            {
                var found = order == NoteOrder.ByTime
                    ? (direction > 0
                        ? sorted.FirstOrDefault(n => n.StartTick >= axis)
                        : sorted.LastOrDefault(n => n.StartTick <= axis))
                    : (direction > 0
                        ? sorted.FirstOrDefault(n => n.MidiNote >= axis)
                        : sorted.LastOrDefault(n => n.MidiNote <= axis));
                // NoteEvent compares by value, so a found note equal to default is treated as
                // "nothing found".
                if (found != default && sorted.Contains(found))
                {
                    SetSingleSelection(found);
                    return true;
                }

                return false;
            }

            // With neither a selection nor a cursor, selection starts at the first or last note
            // depending on direction.
            SetSingleSelection(direction >= 0 ? sorted[0] : sorted[^1]);
            return true;
        }

        // A selected note that is no longer in the pattern gives -1, so direction +1 selects the
        // first note.
        var newIdx = sorted.IndexOf(SelectedNote.Value) + direction;
        if (newIdx < 0 || newIdx >= sorted.Count)
            return false;
        SetSingleSelection(sorted[newIdx]);
        return true;
    }
}
