using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Tracks whether ripple mode is enabled and provides ripple/gap-close operations.
/// When enabled, deletions and adjustments push subsequent notes on the same pattern
/// to close any gaps between notes, preserving the "no space between notes" invariant.
/// </summary>
internal sealed class NoteRipple
{
    public bool Enabled { get; set; }

    /// <summary>
    /// Ripple after group-deleting notes: groups removals by start tick (handles chords),
    /// and shifts subsequent notes only where a gap is created between adjacent events.
    /// </summary>
    public void AfterDelete(Pattern pattern, NoteEvent[] removed)
    {
        if (!Enabled || removed.Length == 0)
            return;

        // Track cumulative shift as we process groups left-to-right.
        // Each group's ripple point must account for notes already shifted by prior groups.
        var cumulativeDelta = 0L;

        // Groups are handled in ascending start order so that each later group's tick can be
        // corrected by the shifts already applied. Deleting notes at ticks 0 (length 4) and 8
        // (length 2) with nothing left between them checks the second group at 8 - 4 = 4.
        foreach (var group in removed.GroupBy(n => n.StartTick).OrderBy(g => g.Key))
        {
            // A chord occupies the span of its longest member, so that is the gap the group
            // leaves.
            var maxDuration = group.Max(n => n.DurationTicks);
            // Adjust the ripple point for prior shifts so we check the correct position
            var adjustedTick = group.Key + cumulativeDelta;
            var gapEnd = adjustedTick + maxDuration;
            // A gap only opens if nothing remaining starts inside the span or sounds across its
            // start; any such note keeps the span occupied and nothing is shifted.
            var haveNoteInGap = pattern.Events.Any(n =>
            {
                // && binds tighter than ||, so this is "starts inside the span" or "starts before
                // and ends after the ripple point".
                return n.StartTick >= adjustedTick && n.StartTick < gapEnd ||
                       n.StartTick < adjustedTick && n.EndTick > adjustedTick;
            });
            if (!haveNoteInGap)
            {
                // Notes starting at or after the ripple point are pulled back by the chord length.
                ShiftNotesAfter(pattern, adjustedTick, -maxDuration);
                cumulativeDelta -= maxDuration;
            }
        }
    }

    /// <summary>Ripple after deleting column(s): always shifts to close gaps.</summary>
    public void AfterDeleteColumn(Pattern pattern, long tick, long maxDuration)
    {
        if (!Enabled)
            return;
        // No occupancy check is made here, unlike AfterDelete; the caller's column is always
        // closed.
        ShiftNotesAfter(pattern, tick, -maxDuration);
    }

    /// <summary>
    /// Ripple after group-moving notes: shifts notes after each original note by its move delta.
    /// </summary>
    public void AfterMove(Pattern pattern, List<NoteEvent> originalTargets, List<NoteEvent> updatedNotes)
    {
        if (!Enabled)
            return;

        // Lookup set of the moved notes, so they are not mistaken for notes still sitting at an
        // original start.
        var updatedSet = new HashSet<NoteEvent>(updatedNotes);

        // Skip if an original start position is still occupied by a non-moving note
        if (!originalTargets.All(t => !pattern.Events.Any(n => n.StartTick == t.StartTick && !updatedSet.Contains(n))))
            return;

        // Iterate in reverse to prevent ripple cascading through already-moved notes
        for (var i = originalTargets.Count - 1; i >= 0; i--)
        {
            var delta = updatedNotes[i].StartTick - originalTargets[i].StartTick;
            if (delta != 0)
                ShiftNotesAfter(pattern, originalTargets[i].EndTick, delta, updatedSet);
        }
    }

    /// <summary>Ripple after resizing a note's duration: shifts subsequent notes by the delta.</summary>
    public void AfterResize(Pattern pattern, long oldEndTick, long actualDelta)
    {
        if (!Enabled || actualDelta == 0)
            return;
        ShiftNotesAfter(pattern, oldEndTick, actualDelta);
    }

    /// <summary>Ripple after single-note delete: shifts subsequent notes only if the note was sole occupant.</summary>
    public void AfterSingleDelete(Pattern pattern, NoteEvent deleted)
    {
        if (!Enabled)
            return;
        // This runs after removal, so any note still starting at the deleted note's tick means the
        // slot is not empty.
        if (pattern.Events.Any(n => n.StartTick == deleted.StartTick))
            return; // other notes at same tick
        ShiftNotesAfter(pattern, deleted.StartTick, -deleted.DurationTicks);
    }

    /// <summary>Ripple after dragging a single note: shifts subsequent/preceding notes by the move delta.</summary>
    public void AfterSingleMove(Pattern pattern, NoteEvent original, NoteEvent updated)
    {
        if (!Enabled)
            return;
        var delta = updated.StartTick - original.StartTick;
        if (delta == 0)
            return;
        // The moved note itself is excluded, since with a small delta it may still share the old
        // start tick.
        if (pattern.Events.Any(n => n.StartTick == original.StartTick && !n.Equals(updated)))
            return; // other notes remain at old position
        ShiftNotesAfter(pattern, original.EndTick, delta, [updated]);
    }

    /// <summary>
    /// Shifts notes starting at or after <paramref name="threshold"/> by <paramref name="delta"/> ticks,
    /// using ReplaceNote for each shifted note. Notes in <paramref name="excluded"/> stay in place.
    /// </summary>
    public void ShiftNotesAfter(Pattern pattern, long threshold, long delta, ICollection<NoteEvent>? excluded = null)
    {
        // The matches are copied first because ReplaceNote changes pattern.Events while it is
        // being walked.
        foreach (var note in pattern.Events.Where(n => n.StartTick >= threshold && excluded?.Contains(n) != true).ToList())
        {
            // Starts are clamped at zero, so a large negative delta can stack several notes at
            // tick 0 instead of keeping their spacing.
            var newStart = Math.Max(0, note.StartTick + delta);
            // Notes already at tick 0 that cannot move further are skipped and raise no
            // NoteShifted.
            if (newStart != note.StartTick)
            {
                var updated = note with { StartTick = newStart };
                pattern.ReplaceNote(note, updated);
                // The old and new values are both passed because NoteEvent is replaced by value,
                // so listeners must swap old for new in their own sets.
                NoteShifted?.Invoke(note, updated);
            }
        }
    }

    /// <summary>Raised when a note is shifted by ripple, so that linked selections can sync.</summary>
    public event Action<NoteEvent, NoteEvent>? NoteShifted;
}
