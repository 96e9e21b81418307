using Avalonia;
using Avalonia.Input;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;
using Tortarix.UI.Instruments.Shared;

namespace Tortarix.UI.Instruments.Piano;

/// <summary>
/// The piano roll's pointer state machine (<see cref="InteractionMode"/>). Gestures:
/// <list type="bullet">
/// <item>press on empty space draws a note of the draw length at the snapped tick (scale-snapped
/// pitch, chromatic with Shift) and keeps resizing it while the pointer drags;</item>
/// <item>Ctrl+press on empty space starts a rubber-band selection;</item>
/// <item>press on a note selects it and drags the selection (pitch snaps to the key unless Shift is
/// held); press on its right edge resizes; Ctrl+press toggles it in the selection; Alt+press
/// locks or unlocks it;</item>
/// <item>right press on a note selects it and asks for its context menu;</item>
/// <item>press on the playback cursor's handle drags the cursor, in beats.</item>
/// </list>
/// Edits go through <see cref="NoteMutator"/> so they raise its note events; drawn notes are
/// reported through <see cref="NoteAdded"/>.
/// </summary>
internal sealed class NotePointerHandler
{
    private const double EdgeTolerance = 6;
    private const double CursorHandleWidth = 5, CursorHandleHeight = 12;
    private const long MinDurationTicks = 120, BeatTicks = 480;

    private readonly NoteSelection _selection;
    private readonly NoteMutator _mutator;
    private Point _pressPos;
    private long _pressTick;
    private long _snapTicks = BeatTicks;

    public NotePointerHandler(NoteSelection selection, NoteMutator mutator)
    {
        _selection = selection;
        _mutator = mutator;
    }

    public GridExtent Extent { get; set; } = GridExtent.Unbounded;
    public NoteEvent InteractionNote { get; private set; }
    public InteractionMode Mode { get; private set; }

    /// <summary>A pinned playback cursor cannot be dragged.</summary>
    public bool PlaybackCursorPinned { get; set; }
    public long PlaybackCursorTick { get; set; }
    public long PreviewDuration { get; private set; }
    public int PreviewMoveMidi { get; private set; }
    public long PreviewMoveTick { get; private set; }
    public Rect? SelectionRect { get; private set; }
    public int? SnapIndicatorMidi { get; private set; }

    public event Action<NoteEvent>? NoteAdded;
    public event Action<NoteEvent, bool>? NoteLockToggled;
    public event Action<Point, NoteEvent>? ContextMenuRequested;

    public StandardCursorType GetHoverCursor(Point pos, PianoRollViewport vp, Pattern? pattern)
    {
        if (OnCursorHandle(pos, vp))
            return StandardCursorType.SizeWestEast;
        if (pattern is null || HitTestNote(pos, vp, pattern, out var onRightEdge) is null)
            return StandardCursorType.Arrow;
        return onRightEdge ? StandardCursorType.SizeWestEast : StandardCursorType.Hand;
    }

    public bool HandlePointerPressed(Point pos, PianoRollViewport vp, Pattern pattern,
        MusicalKey currentKey, long drawDuration, bool isRightClick, KeyModifiers modifiers)
    {
        _pressPos = pos;
        _pressTick = vp.XToTick(pos.X);
        // Drags move in steps of the draw length, at most a beat, so short notes can be placed
        // finely and long ones still land on beats.
        _snapTicks = Math.Clamp(drawDuration, 1, BeatTicks);

        var note = HitTestNote(pos, vp, pattern, out var onRightEdge);
        if (isRightClick)
        {
            if (note is not { } target) return false;
            if (!_selection.SelectedNotes.Contains(target))
                _selection.SetSingleSelection(target);
            ContextMenuRequested?.Invoke(pos, target);
            return true;
        }

        if (note is null && TryStartCursorDrag(pos, vp))
            return true;

        if (note is { } hit)
            return PressOnNote(pattern, hit, onRightEdge, modifiers);

        if (modifiers.HasFlag(KeyModifiers.Control))
        {
            Mode = InteractionMode.SelectingRect;
            SelectionRect = new Rect(pos, pos);
            return true;
        }

        return DrawNote(pos, vp, pattern, currentKey, drawDuration, modifiers.HasFlag(KeyModifiers.Shift));
    }

    public bool HandlePointerMoved(Point pos, PianoRollViewport vp, MusicalKey? currentKey = null, bool isShiftHeld = false)
    {
        switch (Mode)
        {
            case InteractionMode.Resizing:
                PreviewDuration = Math.Max(MinDurationTicks,
                    SnapUp(vp.XToTick(pos.X) - InteractionNote.StartTick, _snapTicks));
                return true;
            case InteractionMode.Moving:
                var tickDelta = Snap(vp.XToTick(pos.X) - _pressTick, _snapTicks);
                PreviewMoveTick = Math.Max(0, InteractionNote.StartTick + tickDelta);
                var rawMidi = InteractionNote.MidiNote + (vp.YToMidi(pos.Y) - vp.YToMidi(_pressPos.Y));
                PreviewMoveMidi = ClampToRange(isShiftHeld ? rawMidi : SnapToKey(rawMidi, currentKey));
                SnapIndicatorMidi = PreviewMoveMidi;
                return true;
            case InteractionMode.MovingPlaybackCursor:
                PlaybackCursorTick = Math.Max(0, Snap(vp.XToTick(pos.X), BeatTicks));
                return true;
            case InteractionMode.SelectingRect:
                SelectionRect = new Rect(_pressPos, pos).Normalize();
                return true;
            default:
                return false;
        }
    }

    public void HandlePointerReleased(Pattern pattern, PianoRollViewport? vp = null,
        MusicalKey? currentKey = null, bool isShiftHeld = false)
    {
        var note = InteractionNote;
        switch (Mode)
        {
            case InteractionMode.Resizing:
                if (PreviewDuration != note.DurationTicks && Fits(pattern, note.StartTick + PreviewDuration))
                    _mutator.ResizeSelectedNote(pattern, PreviewDuration - note.DurationTicks);
                break;
            case InteractionMode.Moving:
                var tickDelta = PreviewMoveTick - note.StartTick;
                var pitchDelta = PreviewMoveMidi - note.MidiNote;
                if ((tickDelta != 0 || pitchDelta != 0) && Fits(pattern, SelectionEnd(note) + tickDelta))
                    _mutator.MoveSelectedNote(pattern, pitchDelta, tickDelta);
                break;
            case InteractionMode.SelectingRect:
                if (vp is not null && SelectionRect is { } rect)
                    _selection.SelectNotes(pattern.Events.Where(n =>
                        vp.NoteRect(n.StartTick, n.DurationTicks, n.MidiNote).Intersects(rect)).ToList());
                break;
        }

        Mode = InteractionMode.None;
        SelectionRect = null;
        SnapIndicatorMidi = null;
    }

    /// <summary>
    /// Changes the velocity of the note under the pointer, or of the whole selection when that note
    /// is part of it. Returns the resulting velocity, or null when no note is hit or nothing changed.
    /// </summary>
    public float? HandleWheelVelocity(Point pos, PianoRollViewport vp, Pattern pattern, float delta)
    {
        if (HitTestNote(pos, vp, pattern, out _) is not { } note) return null;
        if (_selection.SelectedNotes.Contains(note))
            return _mutator.AdjustSelectedVelocity(pattern, delta);
        return _mutator.AdjustVelocity(pattern, [note], delta);
    }

    /// <summary>The topmost (last drawn) note whose rectangle holds the point.</summary>
    public NoteEvent? HitTestNote(Point pos, PianoRollViewport vp, Pattern pattern, out bool onRightEdge)
    {
        onRightEdge = false;
        for (var i = pattern.Events.Count - 1; i >= 0; i--)
        {
            var n = pattern.Events[i];
            var rect = vp.NoteRect(n.StartTick, n.DurationTicks, n.MidiNote);
            if (!rect.Contains(pos)) continue;
            // Short notes keep most of their width for moving: the edge is at most a third of it.
            onRightEdge = pos.X >= rect.Right - Math.Min(EdgeTolerance, rect.Width / 3);
            return n;
        }
        return null;
    }

    public bool TryStartCursorDrag(Point pos, PianoRollViewport vp)
    {
        if (PlaybackCursorPinned || !OnCursorHandle(pos, vp)) return false;
        Mode = InteractionMode.MovingPlaybackCursor;
        return true;
    }

    private bool OnCursorHandle(Point pos, PianoRollViewport vp) =>
        pos.Y <= CursorHandleHeight && Math.Abs(pos.X - vp.TickToX(PlaybackCursorTick)) <= CursorHandleWidth;

    private bool PressOnNote(Pattern pattern, NoteEvent note, bool onRightEdge, KeyModifiers modifiers)
    {
        if (modifiers.HasFlag(KeyModifiers.Alt))
        {
            var index = pattern.IndexOf(note);
            if (index < 0) return false;
            NoteLockToggled?.Invoke(note, pattern.ToggleNoteLocked(index));
            return true;
        }
        if (modifiers.HasFlag(KeyModifiers.Control))
        {
            _selection.ToggleInSelection(note);
            return true;
        }

        // A press on a member of a multi-selection keeps the selection, so the whole group moves.
        if (!_selection.SelectedNotes.Contains(note))
            _selection.SetSingleSelection(note);
        InteractionNote = note;
        if (onRightEdge)
        {
            Mode = InteractionMode.Resizing;
            PreviewDuration = note.DurationTicks;
        }
        else
        {
            Mode = InteractionMode.Moving;
            PreviewMoveTick = note.StartTick;
            PreviewMoveMidi = note.MidiNote;
        }
        return true;
    }

    private bool DrawNote(Point pos, PianoRollViewport vp, Pattern pattern, MusicalKey? key, long drawDuration, bool chromatic)
    {
        var tick = Snap(vp.XToTick(pos.X), _snapTicks);
        if (tick < 0 || drawDuration <= 0) return false;
        var raw = vp.YToMidi(pos.Y);
        if (raw < 0 || raw > 127) return false;
        var midi = ClampToRange(chromatic ? raw : SnapToKey(raw, key));
        if (!Fits(pattern, tick + drawDuration)) return false;

        var note = new NoteEvent(Note.FromMidi(midi), tick, drawDuration);
        pattern.AddNote(note);
        _selection.SetSingleSelection(note);
        NoteAdded?.Invoke(note);

        // The drawn note stays under the pointer as a resize, so dragging sets its length.
        InteractionNote = note;
        PreviewDuration = drawDuration;
        Mode = InteractionMode.Resizing;
        return true;
    }

    /// <summary>
    /// Whether the pattern can hold an edit ending at <paramref name="endTick"/> within the extent,
    /// growing the pattern to the length the extent allows.
    /// </summary>
    private bool Fits(Pattern pattern, long endTick)
    {
        if (Extent.LengthToHold(pattern.LengthTicks, endTick) is not { } length) return false;
        if (length > pattern.LengthTicks) pattern.Resize(length);
        return true;
    }

    private long SelectionEnd(NoteEvent anchor) =>
        _selection.SelectedNotes.Count > 0 ? _selection.SelectedNotes.Max(n => n.EndTick) : anchor.EndTick;

    private int ClampToRange(int midi)
    {
        var (min, max) = _mutator.PlayableRange;
        return min >= 0 ? Math.Clamp(midi, min, max) : Math.Clamp(midi, 0, 127);
    }

    /// <summary>The nearest pitch of the key (the lower one on a tie); the pitch itself without a key.</summary>
    private static int SnapToKey(int midi, MusicalKey? key)
    {
        if (key is null) return midi;
        for (var step = 0; step < 12; step++)
        {
            if (key.Scale.Contains(Note.FromMidi(midi - step).Pitch)) return midi - step;
            if (key.Scale.Contains(Note.FromMidi(midi + step).Pitch)) return midi + step;
        }
        return midi;
    }

    private static long Snap(long ticks, long step) => (long)Math.Floor(ticks / (double)step) * step;

    private static long SnapUp(long ticks, long step) => (long)Math.Ceiling(ticks / (double)step) * step;
}
