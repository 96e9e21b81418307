using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The "mutate the selection" primitives — move, resize, velocity, duration
/// steps, delete, split, slice and chord conversion — behind a small facade.
///
/// Every edit goes through the pattern's replace/add/remove calls and is
/// reported through <see cref="NoteModified"/> or <see cref="NoteRemoved"/>,
/// so the host can react to it.
///
/// Holds no piano-roll state of its own beyond the ripple toggle and the
/// published <see cref="PlayableRange"/>. Selection lives in the shared
/// <see cref="NoteSelection"/>.
/// </summary>
internal sealed class NoteMutator
{
    /// <summary>
    /// Preset lengths in ticks, kept in ascending order, which SnapDuration's forward and backward
    /// scans rely on.
    /// </summary>
    static readonly long[] SnapDurations = { 120, 240, 480, 960, 1920, 3840 };

    NoteSelection selection;

    /// <summary>Ripple behaviour shared by resize, move and delete. See
    /// <see cref="NoteRipple"/>.</summary>
    internal readonly NoteRipple Ripple;

    public NoteMutator(NoteSelection selection)
    {
        this.selection = selection;
        Ripple = new NoteRipple();
        // (-1, -1) marks that the view has not yet published a range.
        PlayableRange = (-1, -1);
    }

    /// <summary>
    /// The roll's editable pitch range as published by the view; (-1, -1)
    /// until it is set.
    /// </summary>
    public (int min, int max) PlayableRange { get; set; }

    /// <summary>
    /// When enabled, a change in length shifts the notes that follow by the
    /// size of the change (see <see cref="NoteRipple"/>).
    /// </summary>
    public bool RippleResize
    {
        get => Ripple.Enabled;
        set => Ripple.Enabled = value;
    }

    public float? AdjustSelectedVelocity(Pattern pattern, float delta)
    {
        var selected = selection.SelectedNotes.Count > 0
            ? selection.SelectedNotes.ToArray()
            : selection.SelectedNote.HasValue
                ? new[] { selection.SelectedNote.Value }
                : Array.Empty<NoteEvent>();

        if (selected.Length == 0)
        {
            return null;
        }

        // If every note was already at its limit, the caller still gets the current
        // single-selection velocity to display.
        return AdjustVelocity(pattern, selected, delta) ?? selection.SelectedNote?.Velocity;
    }

    public float? AdjustVelocity(Pattern pattern, IReadOnlyList<NoteEvent> notes, float delta)
    {
        float? updated = null;
        foreach (var held in notes)
        {
            // The "?? updated" keeps the last value that actually changed, so a note at its limit
            // at the end of the list does not reset the result to null.
            updated = ApplyVelocity(pattern, held, held.Velocity + delta) ?? updated;
        }
        return updated;
    }

    public float? SetVelocity(Pattern pattern, IReadOnlyList<NoteEvent> notes, float velocity)
    {
        float? set = null;
        foreach (var note in notes)
        {
            set = ApplyVelocity(pattern, note, velocity) ?? set;
        }
        return set;
    }

    /// <summary>The floor below which a note's velocity cannot be adjusted.
    /// Above zero so a note always keeps a sounding level.</summary>
    internal const float MinVelocity = 0.01f;

    /// <summary>
    /// Clamps the velocity to [MinVelocity, 1]. Changes smaller than 0.001 count as no change, so
    /// repeated nudges at a limit raise no events and return null. It returns the clamped value
    /// only when the pattern accepted the replace.
    /// </summary>
    internal float? ApplyVelocity(Pattern pattern, NoteEvent note, float velocity)
    {
        var clamped = Math.Clamp(velocity, MinVelocity, 1f);
        if (Math.Abs(clamped - note.Velocity) < 0.001f)
        {
            return null;
        }

        var updated = note with { Velocity = clamped };
        // Capture the note's index before the replace so the manual-velocity
        // flag can be set on the replacement by index.
        var index = pattern.IndexOf(note);
        if (!pattern.ReplaceNote(note, updated))
        {
            return null;
        }
        // The adjustment is an explicit authoring choice, so the note's
        // velocity is marked as manually set.
        if (index >= 0)
        {
            pattern.Properties.Set(index, NoteProperties.VelocityManual, true);
        }

        NoteModified?.Invoke(note, updated);
        // Only notes that were in the set are re-added, so an edit to a note outside the selection
        // never adds it to the selection.
        if (selection.SelectedNotes.Remove(note))
        {
            selection.SelectedNotes.Add(updated);
        }

        if (selection.SelectedNote is { } selected && selected.Equals(note))
        {
            selection.SetSingleSelection(updated);
        }
        return clamped;
    }

    /// <summary>
    /// An event fired when a note is edited in place (its pitch, start,
    /// duration or velocity changed), carrying the old and new values so the
    /// host can follow the edit.
    /// </summary>
    public event Action<NoteEvent, NoteEvent>? NoteModified;

    /// <summary>An event fired after a note is removed outright (not moved), so
    /// the host can stop a note still sounding it.</summary>
    public event Action<NoteEvent>? NoteRemoved;

    public NoteEvent[] DeleteColumn(Pattern pattern, long tick)
    {
        // A note counts as in the column when it starts within 2 ticks of the given tick either
        // way, which tolerates small rounding in where the column was picked.
        var deleted = pattern.Events
            .Where(n => Math.Abs(n.StartTick - tick) <= 2)
            .ToArray();
        // The ripple closes the gap by the longest deleted note, so the column's full footprint is
        // removed. Zero is used when nothing was found, and then no ripple runs at all.
        var deletedMaxDuration = deleted.Length > 0 ? deleted.Max(n => n.DurationTicks) : 0L;

        foreach (var note in deleted)
        {
            pattern.RemoveNote(note);
            NoteRemoved?.Invoke(note);
        }

        if (deleted.Length > 0)
        {
            Ripple.AfterDeleteColumn(pattern, tick, deletedMaxDuration);
        }

        selection.ClearSelection();
        return deleted;
    }

    public NoteEvent[] DeleteSelected(Pattern pattern)
    {
        // Sorting by start hands the ripple the deleted notes in time order.
        var deleted = (selection.SelectedNotes.Count > 0
                ? selection.SelectedNotes.ToArray()
                : selection.SelectedNote.HasValue
                    ? new[] { selection.SelectedNote.Value }
                    : Array.Empty<NoteEvent>())
            .OrderBy(n => n.StartTick).ToArray();
        foreach (var note in deleted)
        {
            pattern.RemoveNote(note);
            NoteRemoved?.Invoke(note);
        }

        Ripple.AfterDelete(pattern, deleted);

        selection.ClearSelection();
        return deleted;
    }

    public void MoveSelectedNote(Pattern pattern, int pitchDelta, long tickDelta)
    {
        var selected = selection.SelectedNotes.Count > 0
            ? selection.SelectedNotes.OrderBy(n => n.StartTick).ToList()
            : selection.SelectedNote.HasValue
                ? new List<NoteEvent> { selection.SelectedNote.Value }
                : new List<NoteEvent>();

        if (selected.Count == 0)
        {
            return;
        }

        // A vertical move that would push any note outside the MIDI range is
        // declined wholesale.
        if (pitchDelta != 0)
        {
            foreach (var note in selected)
            {
                var target = note.MidiNote + pitchDelta;
                if (target < 0 || target > 127)
                {
                    return;
                }
            }
        }

        var moved = new List<NoteEvent>(selected.Count);
        foreach (var note in selected)
        {
            // This clamp cannot change a value that passed the check above. It only matters when
            // pitchDelta is zero.
            var newPitch = Math.Clamp(note.MidiNote + pitchDelta, 0, 127);
            // Time moves are clamped per note at tick zero rather than declined, so a group pushed
            // left can pile up at the start.
            var newStart = Math.Max(0L, note.StartTick + tickDelta);

            // Re-pitch through with(...) so every other field of the note
            // passes through unchanged.
            var updated = note with { Note = Note.FromMidi(newPitch), StartTick = newStart };

            pattern.ReplaceNote(note, updated);
            NoteModified?.Invoke(note, updated);
            moved.Add(updated);
        }

        // Ripple receives the old and new values in the same order, so it can pair each note with
        // its replacement.
        Ripple.AfterMove(pattern, selected, moved);

        // Selection holds fresh values after the move, so the set is cleared and
        // rebuilt rather than re-keyed.
        selection.SelectedNotes.Clear();
        foreach (var note in moved)
        {
            selection.SelectedNotes.Add(note);
        }

        if (moved.Count == 1)
        {
            selection.SetSingleSelection(moved[0]);
        }
    }

    public void ResizeAllNotes(Pattern pattern, long durationDelta)
    {
        var current = pattern.Events.OrderBy(n => n.StartTick).ToList();
        if (current.Count == 0)
        {
            return;
        }

        ResizeColumns(pattern, current, durationDelta);

        // Resizing replaces the notes, so rebuild the selection from the new
        // instances — matched by pitch and start.
        if (selection.SelectedNote is { } sel)
        {
            // The pattern's notes are replaced, so the old references no longer match. The new
            // instances are found again by pitch and start tick. With ripple on, a shifted start
            // will not match, and that note drops out of the selection.
            var updated = current.FirstOrDefault(n => n.Note == sel.Note && n.StartTick == sel.StartTick);
            if (updated != default(NoteEvent))
            {
                selection.SetSingleSelection(updated);
            }
        }

        if (selection.SelectedNotes.Count > 0)
        {
            var targets = new HashSet<(int Pitch, long Start)>(
                selection.SelectedNotes.Select(n => (n.Note.MidiNote, n.StartTick)));
            selection.SelectedNotes.Clear();
            foreach (var note in current)
            {
                if (targets.Contains((note.Note.MidiNote, note.StartTick)))
                {
                    selection.SelectedNotes.Add(note);
                }
            }
        }
    }

    public void SnapResizeSelectedNotes(Pattern pattern, int direction)
    {
        var selected = selection.SelectedNotes.Count > 0
            ? selection.SelectedNotes.OrderBy(n => n.StartTick).ToList()
            : selection.SelectedNote.HasValue
                ? new List<NoteEvent> { selection.SelectedNote.Value }
                : new List<NoteEvent>();

        if (selected.Count == 0)
        {
            return;
        }

        var resized = selected.ToList();
        // Uses the same column walk as ResizeColumns, but each note snaps to a preset length
        // instead of moving by a fixed delta. A note whose length is already at the clamp value is
        // left in place and raises no event.
        for (var start = 0; start < resized.Count;)
        {
            long oldColumnEnd = resized[start].StartTick;
            long newColumnEnd = oldColumnEnd;
            long startTick = resized[start].StartTick;
            var index = start;
            while (index < resized.Count && resized[index].StartTick == startTick)
            {
                var note = resized[index];
                var oldDuration = note.DurationTicks;
                var durationTicks = SnapDuration(oldDuration, direction);
                var updated = note with { DurationTicks = durationTicks };
                if (durationTicks != oldDuration)
                {
                    pattern.ReplaceNote(note, updated);
                    NoteModified?.Invoke(note, updated);
                    resized[index] = updated;
                }

                // note is the pre-snap value here, and updated is the snapped one, so the
                // difference between the two ends is the column's real growth.
                oldColumnEnd = Math.Max(oldColumnEnd, note.EndTick);
                newColumnEnd = Math.Max(newColumnEnd, updated.EndTick);
                index++;
            }

            var columnDelta = newColumnEnd - oldColumnEnd;

            if (columnDelta != 0 && Ripple.Enabled)
            {
                Ripple.ShiftNotesAfter(pattern, oldColumnEnd, columnDelta);

                // Keep the in-memory copies the same distance from the rippled
                // originals so the follow-up modify/rebuild still lines up.
                for (var other = index; other < resized.Count; other++)
                {
                    if (resized[other].StartTick >= oldColumnEnd)
                    {
                        resized[other] = resized[other] with { StartTick = resized[other].StartTick + columnDelta };
                    }
                }
            }

            start = index;
        }

        selection.SelectedNotes.Clear();
        foreach (var note in resized)
        {
            selection.SelectedNotes.Add(note);
        }
    }

    /// <summary>
    /// Steps the length of every selected note by <paramref name="durationDelta"/>
    /// ticks, column by column. See <see cref="ResizeColumns"/> for the ripple
    /// behaviour shared with <see cref="ResizeAllNotes"/>.
    /// </summary>
    public void ResizeAllSelectedNotes(Pattern pattern, long durationDelta)
    {
        var selected = selection.SelectedNotes.Count > 0
            ? selection.SelectedNotes.OrderBy(n => n.StartTick).ToList()
            : selection.SelectedNote.HasValue
                ? new List<NoteEvent> { selection.SelectedNote.Value }
                : new List<NoteEvent>();

        if (selected.Count == 0)
        {
            return;
        }

        var resized = selected.ToList();
        ResizeColumns(pattern, resized, durationDelta);

        selection.SelectedNotes.Clear();
        foreach (var note in resized)
        {
            selection.SelectedNotes.Add(note);
        }
    }

    /// <summary>
    /// Walks the start-sorted list one column (a run of notes sharing a start tick) at a time. Each
    /// note's length changes by durationDelta but never drops below 120 ticks. The column's end is
    /// taken as the furthest note end, so ripple shifts later notes by how far that end moved. For
    /// example, a column ending at 960 whose longest note grows by 240 shifts every note starting
    /// at or after 960 by 240. The list must be sorted by start, or notes of one column get split
    /// into separate runs.
    /// </summary>
    void ResizeColumns(Pattern pattern, List<NoteEvent> current, long durationDelta)
    {
        for (var start = 0; start < current.Count;)
        {
            // Seeding both ends with the start tick keeps columnDelta zero until a note end is
            // measured.
            long oldColumnEnd = current[start].StartTick;
            long newColumnEnd = oldColumnEnd;
            long startTick = current[start].StartTick;
            var index = start;
            while (index < current.Count && current[index].StartTick == startTick)
            {
                var note = current[index];
                // The 120-tick floor means actualDelta can be smaller than durationDelta. A
                // 180-tick note shrunk by 240 only loses 60.
                var durationTicks = Math.Max(120, note.DurationTicks + durationDelta);
                var updated = note with { DurationTicks = durationTicks };
                pattern.ReplaceNote(note, updated);
                NoteModified?.Invoke(note, updated);
                current[index] = updated;

                // The end is measured on the note before the replace, so the old and new column
                // ends differ by the real growth of the longest note.
                oldColumnEnd = Math.Max(oldColumnEnd, note.EndTick);
                newColumnEnd = Math.Max(newColumnEnd, updated.EndTick);
                index++;
            }

            var columnDelta = newColumnEnd - oldColumnEnd;

            if (columnDelta != 0 && Ripple.Enabled)
            {
                Ripple.ShiftNotesAfter(pattern, oldColumnEnd, columnDelta);

                // Keep our in-memory copies of the following notes consistent with the
                // new pattern state, so a later pitch/time modify lines up.
                for (var other = index; other < current.Count; other++)
                {
                    if (current[other].StartTick >= oldColumnEnd)
                    {
                        current[other] = current[other] with { StartTick = current[other].StartTick + columnDelta };
                    }
                }
            }

            start = index;
        }
    }

    public void ResizeSelectedNote(Pattern pattern, long durationDelta)
    {
        var selected = selection.SelectedNotes.Count > 0
            ? selection.SelectedNotes.OrderBy(n => n.StartTick).ToList()
            : selection.SelectedNote.HasValue
                ? new List<NoteEvent> { selection.SelectedNote.Value }
                : new List<NoteEvent>();

        if (selected.Count == 0)
        {
            return;
        }

        // With ripple on, a resize of multiple notes is handled column by
        // column so the ripple reshapes the neighbours once per column.
        if (Ripple.Enabled && selected.Count > 1)
        {
            ResizeAllSelectedNotes(pattern, durationDelta);
            return;
        }

        // This path runs without ripple, or with a single note. Each note after the first is
        // shifted by the sum of the growth of the notes before it, so touching neighbours stay
        // touching. For example, two 480-tick notes back to back grown by 120 each end up at 0–600
        // and 600–1200.
        var updated = new List<NoteEvent>(selected.Count);
        long startDelta = 0;

        for (var i = 0; i < selected.Count; i++)
        {
            var note = selected[i];

            // Any note starting after the first moves by the accumulated delta
            // so a ripple stays coherent even when there are multiple neighbours.
            if (startDelta != 0 && i > 0)
            {
                // The start is clamped at zero, so a large negative accumulated shrink cannot push
                // a note before the pattern start.
                var moved = note with { StartTick = Math.Max(0, note.StartTick + startDelta) };
                if (moved != note)
                {
                    pattern.ReplaceNote(note, moved);
                    NoteModified?.Invoke(note, moved);
                    note = moved;
                }
            }

            var newDuration = Math.Max(120, note.DurationTicks + durationDelta);
            var actualDelta = newDuration - note.DurationTicks;
            var resizedNote = note with { DurationTicks = newDuration };
            pattern.ReplaceNote(note, resizedNote);
            NoteModified?.Invoke(note, resizedNote);
            updated.Add(resizedNote);

            // Voices of one column share a start, so the shift only grows once the column ends.
            if (i + 1 == selected.Count || selected[i + 1].StartTick != selected[i].StartTick)
            {
                startDelta += actualDelta;
            }

            // note.EndTick here is the end before the resize, because note still holds the
            // pre-resize length. That old end is the point after which the ripple shifts notes.
            Ripple.AfterResize(pattern, note.EndTick, actualDelta);
        }

        // A single resized note also becomes the single selection.
        selection.SelectedNotes.Clear();
        foreach (var note in updated)
        {
            selection.SelectedNotes.Add(note);
        }

        if (updated.Count == 1)
        {
            selection.SetSingleSelection(updated[0]);
        }
    }

    public (NoteEvent[] Removed, NoteEvent[] Added) SplitSelectedNotes(Pattern pattern)
    {
        var selected = selection.SelectedNotes.Count > 0
            ? selection.SelectedNotes.OrderBy(n => n.StartTick).ToList()
            : selection.SelectedNote.HasValue
                ? new List<NoteEvent> { selection.SelectedNote.Value }
                : new List<NoteEvent>();

        var removed = new List<NoteEvent>();
        var added = new List<NoteEvent>();

        foreach (var note in selected)
        {
            // Integer halving, so a 481-tick note gives two 240-tick halves. Any half under 120
            // ticks means the note is skipped and left whole.
            var halfDuration = note.DurationTicks / 2;
            if (halfDuration < 120)
            {
                continue; // note too short to split
            }

            var firstHalf = note with { DurationTicks = halfDuration };
            var secondHalf = note with { StartTick = note.StartTick + halfDuration, DurationTicks = halfDuration };

            pattern.RemoveNote(note);
            pattern.AddNote(firstHalf);
            pattern.AddNote(secondHalf);

            removed.Add(note);
            added.Add(firstHalf);
            added.Add(secondHalf);
        }

        selection.SelectedNotes.Clear();
        foreach (var note in added)
        {
            selection.SelectedNotes.Add(note);
        }

        return (removed.ToArray(), added.ToArray());
    }

    public NoteSliceResult SliceSelectedNotes(Pattern pattern, long sliceDuration)
    {
        // A zero or negative slice length would make the modulo and the count meaningless, so such
        // a call changes nothing.
        if (sliceDuration <= 0)
        {
            return new NoteSliceResult(Array.Empty<NoteEvent>(), Array.Empty<NoteEvent>());
        }

        var selected = selection.SelectedNotes.Count > 0
            ? selection.SelectedNotes.OrderBy(n => n.StartTick).ToList()
            : selection.SelectedNote.HasValue
                ? new List<NoteEvent> { selection.SelectedNote.Value }
                : new List<NoteEvent>();

        var removed = new List<NoteEvent>();
        var added = new List<NoteEvent>();

        foreach (var note in selected)
        {
            // Only notes that divide exactly into at least two slices are cut. For example, 960
            // with 240 gives four slices, while 960 with 360, or 240 with 240, is skipped.
            if (note.DurationTicks < sliceDuration * 2 || note.DurationTicks % sliceDuration != 0)
            {
                continue;
            }

            var sliceCount = note.DurationTicks / sliceDuration;
            pattern.RemoveNote(note);
            removed.Add(note);

            for (var i = 0; i < sliceCount; i++)
            {
                var slice = note with
                {
                    StartTick = note.StartTick + (i * sliceDuration),
                    DurationTicks = sliceDuration
                };
                pattern.AddNote(slice);
                added.Add(slice);
            }
        }

        selection.SelectedNotes.Clear();
        foreach (var note in added)
        {
            selection.SelectedNotes.Add(note);
        }

        return new NoteSliceResult(removed.ToArray(), added.ToArray());
    }

    /// <summary>
    /// Whether the selected note can be turned into a chord: the pattern holds
    /// no note overlapping it, other than an exact-start, same-length one (an
    /// existing chord voice, which the conversion replaces).
    /// </summary>
    public static bool CanConvertToChord(Pattern pattern, NoteEvent note)
    {
        foreach (var other in pattern.Events)
        {
            if (other.Equals(note))
            {
                continue;
            }

            // Notes only touching end to start do not count as overlapping.
            if (other.StartTick >= note.EndTick || other.EndTick <= note.StartTick)
            {
                continue; // no overlap
            }

            // A note starting at the same tick with the same length is just a
            // stack like the one conversion itself builds.
            if (other.StartTick != note.StartTick || other.DurationTicks != note.DurationTicks)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Converts the given note into a chord of the given quality: the other
    /// notes stacked at the same tick with the same length are removed, the
    /// chord's upper voices are added above the anchor at its own geometry,
    /// and the selection becomes the chord. Returns empty when the note cannot
    /// be converted or no voice fits in the MIDI range.
    /// </summary>
    public ChordConversionResult ConvertToChord(Pattern pattern, NoteEvent baseNote, ChordQuality quality)
    {
        var unchanged = new ChordConversionResult(Array.Empty<NoteEvent>(), Array.Empty<NoteEvent>());
        // The base note must be present in the pattern itself, not only equal to one, so that the
        // anchor which stays behind is real.
        if (!CanConvertToChord(pattern, baseNote) || pattern.IndexOf(baseNote) < 0)
        {
            return unchanged;
        }

        var root = baseNote.Note;
        var chord = Chord.OfQuality(root.Pitch, quality);

        // Chords climb upward: each voice sits the chord's interval above the
        // anchor, dropping whatever would leave the MIDI range.
        var added = new List<NoteEvent>();
        foreach (var interval in chord.Intervals)
        {
            if (interval == 0)
            {
                continue; // the anchor itself stands in for the root voice
            }

            var midi = baseNote.MidiNote + interval;
            // Voices above 127 are dropped and the rest are kept, so a high anchor yields a
            // partial chord rather than no chord.
            if (midi <= 127)
            {
                added.Add(baseNote with { Note = Note.FromMidi(midi) });
            }
        }

        if (added.Count == 0)
        {
            return unchanged;
        }

        // Any existing voices at the anchor's start and length are replaced wholesale, so
        // converting again to a new quality swaps the chord instead of stacking two.
        var removed = pattern.Events
            .Where(e => !e.Equals(baseNote)
                        && e.StartTick == baseNote.StartTick
                        && e.DurationTicks == baseNote.DurationTicks)
            .ToArray();

        foreach (var note in removed)
        {
            pattern.RemoveNote(note);
        }
        foreach (var note in added)
        {
            pattern.AddNote(note);
        }

        // The chord becomes the selection, anchor first — a whole-chord delete
        // then removes exactly these voices.
        selection.SelectedNotes.Clear();
        selection.SelectedNotes.Add(baseNote);
        foreach (var note in added)
        {
            selection.SelectedNotes.Add(note);
        }

        return new ChordConversionResult(removed, added.ToArray());
    }

    /// <summary>
    /// Steps a length to the next value in SnapDurations, strictly above it when direction is
    /// positive and strictly below it otherwise. It clamps at both ends. For example, 300 goes up
    /// to 480 and down to 240; 480 goes up to 960; 4000 goes up to 3840; 100 goes down to 120. A
    /// direction of zero counts as down.
    /// </summary>
    static long SnapDuration(long current, int direction)
    {
        if (direction > 0)
        {
            foreach (var candidate in SnapDurations)
            {
                if (candidate > current)
                {
                    return candidate;
                }
            }

            return SnapDurations[^1];
        }

        for (var index = SnapDurations.Length - 1; index >= 0; index--)
        {
            if (SnapDurations[index] < current)
            {
                return SnapDurations[index];
            }
        }

        return SnapDurations[0];
    }

    /// <summary>The view forwards its own edits through these, so they raise
    /// the same two events a keyboard edit does.</summary>
    internal void NoteModifiedExternal(NoteEvent old, NoteEvent updated) =>
        NoteModified?.Invoke(old, updated);

    internal void NoteRemovedExternal(NoteEvent note) => NoteRemoved?.Invoke(note);
}
