using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Sequencer.Effects;

namespace Tortarix.Sequencer.Model;

public sealed class Pattern : ITrackPattern
{
    private readonly List<NoteEvent> _events = [];

    public Pattern(string name, long lengthTicks)
    {
        Name = name;
        LengthTicks = lengthTicks;
    }

    public IReadOnlyList<NoteEvent> Events => _events;
    public EffectLayer EffectLayer { get; } = new();
    public NotePropertyBag Properties { get; } = new();

    /// <summary>
    /// Silent ticks appended after the last note, used to set the effective loop boundary
    /// when a pattern has fewer bars than its container. For example a 5-bar phrase in a 6-bar
    /// slot becomes a 6-bar loop where the 6th bar is empty. The already-generated notes
    /// stay put; this only extends the end so we don't artificially enlarge the slot.
    /// Included by tests and UI to playback all notes.
    /// If a note is added to the pattern, this would be reset to 0.
    /// </summary>
    public long TrailingRestTicks { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Pattern-native length in ticks. 0 means bar-driven (derive from chord progression).
    /// Set this when the pattern is developed independently of a specific progression.
    /// </summary>
    public long LengthTicks { get; set; }

    public void Transpose(int semitones)
        => NoteListExtensions.TransposeAll(_events, semitones);

    public void ShiftAllNotes(long ticks)
        => NoteListExtensions.ShiftAll(_events, ticks);

    public ITrackPattern Clone()
    {
        var clone = new Pattern(Name, LengthTicks);
        clone.TrailingRestTicks = TrailingRestTicks;
        // NoteEvent is a value type, so adding it copies the event, and the two patterns never
        // share notes.
        foreach (var e in _events)
            clone._events.Add(e);
        clone.Properties.CopyFrom(Properties);
        clone.EffectLayer.CopyFrom(EffectLayer);
        return clone;
    }

    public void AddNote(NoteEvent noteEvent)
    {
        // Appends without shifting property or effect entries, because the new index is past every
        // existing one.
        _events.Add(noteEvent);
        // Any added note cancels the trailing rest, matching the rule stated on TrailingRestTicks.
        TrailingRestTicks = 0;
    }

    /// <summary>
    /// Events are cleared together with their entries in Properties and EffectLayer.
    /// </summary>
    public void Clear()
    {
        for (var i = _events.Count - 1; i >= 0; i--)
        {
            _events.RemoveAt(i);
            EffectLayer.OnNoteRemoved(i);
            Properties.OnNoteRemoved(i);
        }
    }

    public IEnumerable<NoteEvent> EventsOrdered() => _events.OrderBy(e => e.StartTick);

    /// <summary>
    /// Returns true if any note whose start tick falls in [startTick, endTick) has a pitch class
    /// present in <paramref name="chord"/>. Used by harmony-aware generators to detect whether a
    /// guitar comp or drum fill already outlines the chord in a given window.
    /// </summary>
    public bool HasChordToneInRange(Chord chord, long startTick, long endTick)
    {
        var pitchClasses = chord.PitchClasses();
        foreach (var note in _events)
        {
            // Half-open window: a note starting exactly at endTick belongs to the next window.
            if (note.StartTick < startTick || note.StartTick >= endTick) continue;
            if (pitchClasses.Contains(note.Note.Pitch)) return true;
        }
        return false;
    }

    public int IndexOf(NoteEvent note) => _events.IndexOf(note);

    /// <summary>Returns true when the note at <paramref name="index"/> is protected from potential changes in song generation.</summary>
    public bool IsNoteLocked(int index) => Properties.Get(index, NoteProperties.Locked, false);

    /// <summary>Marks every current note in the pattern as locked.</summary>
    public void LockAll()
    {
        for (var i = 0; i < _events.Count; i++)
            Properties.Set(i, NoteProperties.Locked, true);
    }

    /// <summary>Locked notes paired with their indices, ordered by index. Used by harmony-aware
    /// generators that need to avoid collisions with manual material.</summary>
    public IReadOnlyList<(int Index, NoteEvent Note)> LockedNotes()
    {
        var result = new List<(int, NoteEvent)>();
        for (var i = 0; i < _events.Count; i++)
            if (IsNoteLocked(i)) result.Add((i, _events[i]));
        return result;
    }

    public void RemoveNote(NoteEvent noteEvent)
    {
        // IndexOf uses record equality, so among identical notes the first one is removed.
        var idx = _events.IndexOf(noteEvent);
        if (idx < 0) return;
        _events.RemoveAt(idx);
        // Both index-keyed stores shift down together so per-note data stays with the notes that
        // follow.
        EffectLayer.OnNoteRemoved(idx);
        Properties.OnNoteRemoved(idx);
    }

    public bool ReplaceNote(NoteEvent old, NoteEvent updated)
    {
        var idx = _events.IndexOf(old);
        if (idx < 0) return false;
        // The index is unchanged, so locks and other per-note properties stay attached to the
        // replacement.
        _events[idx] = updated;
        return true;
    }

    public void Resize(long newLengthTicks)
    {
        // Walks backwards so RemoveAt does not shift notes that are yet to be visited.
        for (var i = _events.Count - 1; i >= 0; i--)
        {
            var e = _events[i];

            // A note starting at or past the new end is dropped; a note that crosses it is cut to
            // end exactly there, e.g. start 900, length 200, new length 1000 gives length 100.
            if (e.StartTick >= newLengthTicks)
            {
                _events.RemoveAt(i);
                EffectLayer.OnNoteRemoved(i);
                Properties.OnNoteRemoved(i);
            }
            else if (e.EndTick > newLengthTicks)
                _events[i] = e with { DurationTicks = newLengthTicks - e.StartTick };
        }

        LengthTicks = newLengthTicks;
    }

    public void SetNoteArticulation(int index, Midi.Articulation? articulation)
    {
        var e = _events[index];
        _events[index] = e with { Articulation = articulation };
    }

    /// <summary>Sets the protection state for the note at <paramref name="index"/>.</summary>
    public void SetNoteLocked(int index, bool locked)
    {
        // Unlocking removes the key rather than storing false, keeping the bag sparse.
        if (locked) Properties.Set(index, NoteProperties.Locked, true);
        else Properties.Remove(index, NoteProperties.Locked);
    }

    /// <summary>Flips the protection on the note at <paramref name="index"/>. Returns the new value.</summary>
    public bool ToggleNoteLocked(int index)
    {
        var next = !IsNoteLocked(index);
        SetNoteLocked(index, next);
        return next;
    }

    /// <summary>Removes all note protection.</summary>
    public void UnlockAll()
    {
        for (var i = 0; i < _events.Count; i++)
            Properties.Remove(i, NoteProperties.Locked);
    }
}
