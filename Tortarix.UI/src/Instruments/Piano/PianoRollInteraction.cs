using System.Collections.Immutable;
using Avalonia;
using Avalonia.Input;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Instruments.Shared;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.UI.Instruments.Piano;

/// <summary>
/// Thin facade owning one piano-roll note-editing target. Delegates
/// selection/cursor state (NoteSelection), the pointer state machine
/// (NotePointerHandler), note mutation (NoteMutator) and clipboard ops
/// (NoteClipboard), and rebroadcasts their note events.
/// </summary>
public sealed class PianoRollInteraction
{
    internal readonly NoteClipboard Clipboard;
    internal readonly NoteMutator Mutator;
    internal readonly NotePointerHandler Pointer;
    internal readonly NoteSelection Selection = new NoteSelection();

    /// <summary>
    /// Construction order matters: the clipboard and mutator both take the shared Selection, and
    /// Pointer needs Mutator, so Mutator must exist before Pointer is built.
    /// </summary>
    public PianoRollInteraction()
    {
        Clipboard = new NoteClipboard(Selection);
        Mutator = new NoteMutator(Selection);
        Pointer = new NotePointerHandler(Selection, Mutator);

        // Ripple shifts are rebroadcast as NoteModified too, so subscribers see notes moved by a
        // ripple resize through the same event as direct edits.
        Mutator.NoteModified += (o, n) => NoteModified?.Invoke(o, n);
        Mutator.Ripple.NoteShifted += (o, n) => NoteModified?.Invoke(o, n);
        Mutator.NoteRemoved += note => NoteRemoved?.Invoke(note);
        Pointer.NoteAdded += note => NoteAdded?.Invoke(note);
        Pointer.NoteLockToggled += (note, locked) =>
            NoteLockToggled?.Invoke(note, locked);
    }

    /// <summary>
    /// Forwards to the pointer handler, which owns the grid extent used during pointer interaction.
    /// </summary>
    public GridExtent Extent { get => Pointer.Extent; set => Pointer.Extent = value; }

    public NoteEvent InteractionNote => Pointer.InteractionNote;

    public InteractionMode Mode => Pointer.Mode;

    public int? NavCursorMidi => Selection.NavCursorMidi;
    public long? NavCursorTick => Selection.NavCursorTick;

    /// <summary>
    /// The setter pushes the range to both the mutator and the clipboard; setting only one would
    /// let pasted notes and edited notes obey different pitch limits.
    /// </summary>
    public (int Min, int Max) PlayableRange
    {
        get => Mutator.PlayableRange;
        set { Mutator.PlayableRange = value; Clipboard.PlayableRange = value; }
    }

    public bool PlaybackCursorPinned
    {
        get => Pointer.PlaybackCursorPinned;
        set => Pointer.PlaybackCursorPinned = value;
    }

    public long PlaybackCursorTick
    {
        get => Pointer.PlaybackCursorTick;
        set => Pointer.PlaybackCursorTick = value;
    }

    public long PreviewDuration => Pointer.PreviewDuration;

    public int PreviewMoveMidi => Pointer.PreviewMoveMidi;
    public long PreviewMoveTick => Pointer.PreviewMoveTick;

    /// <summary>
    /// When enabled, resizes can shift following notes, reported through the ripple NoteShifted
    /// event.
    /// </summary>
    public bool RippleResize { get => Mutator.RippleResize; set => Mutator.RippleResize = value; }

    public NoteEvent? SelectedNote => Selection.SelectedNote;
    /// <summary>
    /// Returns the live set owned by NoteSelection, so changes made through it affect the shared
    /// selection.
    /// </summary>
    public HashSet<NoteEvent> SelectedNotes => Selection.SelectedNotes;

    public Rect? SelectionRect => Pointer.SelectionRect;

    public int? SnapIndicatorMidi => Pointer.SnapIndicatorMidi;

    /// <summary>
    /// Adjusts the velocity of the current selection by delta. Returns the
    /// resulting velocity, or null when nothing changed.
    /// </summary>
    public float? AdjustSelectedVelocity(Pattern pattern, float delta) =>
        Mutator.AdjustSelectedVelocity(pattern, delta);

    /// <summary>
    /// Clears the keyboard cursor.
    /// </summary>
    public void ClearNavCursor() => Selection.ClearNavCursor();

    /// <summary>
    /// Whether the note can be converted into a chord (NoteMutator.CanConvertToChord).
    /// </summary>
    public bool CanConvertToChord(Pattern pattern, NoteEvent note) =>
        NoteMutator.CanConvertToChord(pattern, note);

    /// <summary>
    /// Converts the given note into a chord of the given quality
    /// (NoteMutator.ConvertToChord).
    /// </summary>
    public ChordConversionResult ConvertToChord(Pattern pattern, NoteEvent baseNote,
        ChordQuality quality) =>
        Mutator.ConvertToChord(pattern, baseNote, quality);

    /// <summary>
    /// Clears the shared selection used by the pointer handler, mutator and clipboard alike.
    /// </summary>
    public void ClearSelection() => Selection.ClearSelection();

    /// <summary>
    /// Removes the notes at the supplied tick and returns them.
    /// </summary>
    public NoteEvent[] DeleteColumn(Pattern pattern, long tick) =>
        Mutator.DeleteColumn(pattern, tick);

    /// <summary>
    /// Removes the current selection from the pattern and returns the removed notes.
    /// </summary>
    public NoteEvent[] DeleteSelected(Pattern pattern) => Mutator.DeleteSelected(pattern);

    /// <summary>
    /// Grows the selection's pitch span in the given direction. Returns false
    /// when the span cannot extend.
    /// </summary>
    public bool ExtendSelectionByPitch(Pattern pattern, int direction) =>
        Selection.ExtendSelectionByPitch(pattern, direction);

    /// <summary>
    /// Grows the selection's time range in the given direction. Returns false
    /// when the range cannot extend.
    /// </summary>
    public bool ExtendSelectionByTime(Pattern pattern, int direction) =>
        Selection.ExtendSelectionByTime(pattern, direction);

    /// <summary>
    /// The hover cursor for a pointer position.
    /// </summary>
    public StandardCursorType GetHoverCursor(Point pos, PianoRollViewport vp, Pattern pattern) =>
        Pointer.GetHoverCursor(pos, vp, pattern);

    /// <summary>
    /// Insert position for pasting into the pattern.
    /// </summary>
    public long GetInsertTick(Pattern pattern) => NoteSelection.GetInsertTick(pattern);

    /// <summary>
    /// The host's pointer-moved pass-through; returns whether the interaction
    /// handled the move.
    /// </summary>
    public bool HandlePointerMoved(Point pos, PianoRollViewport vp,
        MusicalKey? currentKey = null, bool isShiftHeld = false) =>
        Pointer.HandlePointerMoved(pos, vp, currentKey, isShiftHeld);

    /// <summary>
    /// The host's pointer-pressed pass-through; returns whether the
    /// interaction claimed the press.
    /// </summary>
    public bool HandlePointerPressed(Point pos, PianoRollViewport vp, Pattern pattern,
        MusicalKey currentKey, long drawDuration, bool isRightClick,
        KeyModifiers modifiers = KeyModifiers.None) =>
        Pointer.HandlePointerPressed(pos, vp, pattern, currentKey, drawDuration,
            isRightClick, modifiers);

    /// <summary>
    /// Ends any in-progress pointer interaction.
    /// </summary>
    public void HandlePointerReleased(Pattern pattern, PianoRollViewport? vp = null,
        MusicalKey? currentKey = null, bool isShiftHeld = false) =>
        Pointer.HandlePointerReleased(pattern, vp, currentKey, isShiftHeld);

    /// <summary>
    /// Wheel-driven velocity change at a pointer position; returns the resulting velocity, or null
    /// when nothing changed.
    /// </summary>
    public float? HandleWheelVelocity(Point pos, PianoRollViewport vp, Pattern pattern, float delta) =>
        Pointer.HandleWheelVelocity(pos, vp, pattern, delta);

    /// <summary>
    /// Finds the note under the pointer; onRightEdge reports whether the hit is on the note's
    /// resize edge.
    /// </summary>
    public NoteEvent? HitTestNote(Point pos, PianoRollViewport vp, Pattern pattern, out bool onRightEdge) =>
        Pointer.HitTestNote(pos, vp, pattern, out onRightEdge);

    /// <summary>
    /// Moves the selected note by a pitch and tick offset through the mutator, which applies the
    /// playable range.
    /// </summary>
    public void MoveSelectedNote(Pattern pattern, int pitchDelta, long tickDelta) =>
        Mutator.MoveSelectedNote(pattern, pitchDelta, tickDelta);

    public event Action<NoteEvent>? NoteAdded;

    public event Action<NoteEvent, bool>? NoteLockToggled;

    public event Action<NoteEvent, NoteEvent>? NoteModified;

    public event Action<NoteEvent>? NoteRemoved;

    /// <summary>
    /// Applies the duration delta to every note in the pattern, not just the selection.
    /// </summary>
    public void ResizeAllNotes(Pattern pattern, long durationDelta) =>
        Mutator.ResizeAllNotes(pattern, durationDelta);

    public void ResizeAllSelectedNotes(Pattern pattern, long durationDelta) =>
        Mutator.ResizeAllSelectedNotes(pattern, durationDelta);

    /// <summary>
    /// Resizes the selection in whole grid steps in the given direction instead of by a raw tick
    /// delta.
    /// </summary>
    public void SnapResizeSelectedNotes(Pattern pattern, int direction) =>
        Mutator.SnapResizeSelectedNotes(pattern, direction);

    public void ResizeSelectedNote(Pattern pattern, long durationDelta) =>
        Mutator.ResizeSelectedNote(pattern, durationDelta);

    public bool SelectAdjacentNote(Pattern pattern, int direction) =>
        Selection.SelectAdjacentNote(pattern, direction);

    public void SelectAll(Pattern pattern) => Selection.SelectAll(pattern);

    /// <summary>
    /// Subscriptions go straight to the NoteSelection event, so handlers are attached to the shared
    /// selection object rather than stored on this facade.
    /// </summary>
    public event Action? SelectionChanged
    {
        add => Selection.SelectionChanged += value;
        remove => Selection.SelectionChanged -= value;
    }

    public bool SelectNoteByPitch(Pattern pattern, int direction) =>
        Selection.SelectNoteByPitch(pattern, direction);

    /// <summary>
    /// External note-selection entry: replaces the selection with the given notes.
    /// </summary>
    public void SelectNotes(IEnumerable<NoteEvent> notes) => Selection.SelectNotes(notes);

    /// <summary>
    /// Splits the selected notes (NoteMutator.SplitSelectedNotes) and returns
    /// the (replaced, replacements) pair.
    /// </summary>
    public (NoteEvent[] Replaced, NoteEvent[] Replacements) SplitSelectedNotes(Pattern pattern) =>
        Mutator.SplitSelectedNotes(pattern);

    /// <summary>
    /// Cuts each selected note into pieces of the given duration and reports the outcome.
    /// </summary>
    public NoteSliceResult SliceSelectedNotes(Pattern pattern, long sliceDuration) =>
        Mutator.SliceSelectedNotes(pattern, sliceDuration);

    /// <summary>
    /// Steps the keyboard cursor by the given grid deltas.
    /// </summary>
    public void StepNavCursor(long tickDelta, int midiDelta, Pattern? pattern = null) =>
        Selection.StepNavCursor(tickDelta, midiDelta, pattern);

    /// <summary>
    /// Returns whether the press started dragging the playback cursor rather than a note
    /// interaction.
    /// </summary>
    public bool TryStartCursorDrag(Point pos, PianoRollViewport vp) =>
        Pointer.TryStartCursorDrag(pos, vp);

    // -------------------------------------------------------------
    // Internals
    // -------------------------------------------------------------

    internal void CopyToClipboard() => Clipboard.CopyToClipboard();

    /// <summary>
    /// Copies the selection within the pattern and returns the new notes.
    /// </summary>
    internal NoteEvent[] DuplicateSelected(Pattern pattern) => Clipboard.DuplicateSelected(pattern);

    /// <summary>
    /// Pastes the clipboard notes at the supplied tick and returns them.
    /// </summary>
    internal NoteEvent[] PasteFromClipboard(Pattern pattern, long insertTick) =>
        Clipboard.PasteFromClipboard(pattern, insertTick);

    /// <summary>
    /// Replaces the selection with just this one note.
    /// </summary>
    internal void SetSingleSelection(NoteEvent note) => Selection.SetSingleSelection(note);
}
