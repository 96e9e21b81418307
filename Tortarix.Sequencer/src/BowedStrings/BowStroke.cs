using System;
using System.Collections.Generic;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;

namespace Tortarix.Sequencer.BowedStrings;

/// <summary>
/// Ordered sequence of <see cref="NoteEvent"/>s played physically with one bow —
/// a ordered list of notes with per-transition <see cref="BowingStyle"/> and
/// per-note <see cref="NoteEffect"/>.
/// </summary>
/// <remarks>
/// Adjacent notes are joined by a <see cref="BowingStyle"/> transition, so
/// <see cref="Transitions"/> holds one entry fewer than <see cref="Notes"/>.
/// Each note carries one <see cref="NoteEffect"/> in <see cref="Effects"/>.
/// </remarks>
public sealed class BowStroke
{
    private readonly List<NoteEffect> _effects = [];
    private readonly List<NoteEvent> _notes = [];
    private readonly List<BowingStyle> _transitions = [];

    /// <summary>Bow direction for the entire stroke.</summary>
    public BowDirection Direction { get; set; }

    /// <summary>Per-note effects, one entry for each note in <see cref="Notes"/>.</summary>
    public IReadOnlyList<NoteEffect> Effects => _effects;

    /// <summary>
    /// Level envelope spanning the whole stroke.
    /// </summary>
    public Wind.DynamicEnvelope Dynamics { get; set; } = new();

    /// <summary>
    /// When this bow stroke ends.
    /// </summary>
    /// <remarks>
    /// Last note end tick, or <see cref="StartTick"/> when empty.
    /// </remarks>
    public long EndTick => _notes.Count > 0 ? _notes[^1].EndTick : StartTick;

    /// <summary>Ordered notes played with this bow.</summary>
    public IReadOnlyList<NoteEvent> Notes => _notes;

    /// <summary>
    /// Absolute start tick for this bow stroke inside a track's span.
    /// </summary>
    public long StartTick { get; set; }

    /// <summary>
    /// Bowing styles at bow stroke transitions as a read-only list.
    /// </summary>
    /// <remarks>
    /// Length is the note count minus 1; each entry joins two adjacent notes.
    /// </remarks>
    public IReadOnlyList<BowingStyle> Transitions => _transitions;

    /// <summary>Appends a note with a detache link after an existing note.</summary>
    /// <param name="note">Note to append.</param>
    public void AddNote(NoteEvent note)
    {
        // The first note has no predecessor, so a transition is added only from the second note
        // on; this keeps Transitions one shorter than Notes.
        if (_notes.Count > 0)
        {
            _transitions.Add(BowingStyle.Detache);
        }

        // Notes and Effects grow together so that index i in one always matches index i in the
        // other.
        _notes.Add(note);
        _effects.Add(NoteEffect.None);
    }

    /// <summary>Creates a copy of this stroke with all notes and transitions intact.</summary>
    /// <returns>A new <see cref="BowStroke"/> instance.</returns>
    public BowStroke Clone()
    {
        // Dynamics is cloned rather than shared, so editing the copy's envelope leaves this
        // stroke's envelope untouched.
        BowStroke clone = new()
        {
            StartTick = StartTick,
            Direction = Direction,
            Dynamics = Dynamics.Clone()
        };
        // Notes are added to the copy's lists one by one, so the two strokes never share a list
        // instance.
        foreach (NoteEvent note in _notes)
        {
            clone._notes.Add(note);
        }

        foreach (BowingStyle style in _transitions)
        {
            clone._transitions.Add(style);
        }

        foreach (NoteEffect effect in _effects)
        {
            clone._effects.Add(effect);
        }

        return clone;
    }

    /// <summary>Inserts a note at a specific position and inserts a transition between it and the preceding note.</summary>
    /// <param name="index">Position at which to insert (0 = before all notes).</param>
    /// <param name="note">The note to insert.</param>
    /// <exception cref="ArgumentOutOfRangeException">Index is out of range.</exception>
    /// <remarks>
    /// The inserted transition is a detache; the inserted note gets no effect.
    /// </remarks>
    public void InsertNote(int index, NoteEvent note)
    {
        // Index equal to the note count is allowed and appends at the end, the same as AddNote
        // except that the transition goes through the placement logic below.
        if (index < 0 || index > _notes.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // The note and its effect are inserted at the same index to keep the two lists aligned.
        _notes.Insert(index, note);
        _effects.Insert(index, NoteEffect.None);
        // A lone note needs no transition; with two or more notes exactly one new link is added,
        // so the count stays one less than the notes.
        if (_notes.Count > 1)
        {
            // By default the new link goes just before the inserted note; for index 3 that is
            // transition 2, joining notes 2 and 3.
            int transitionIndex = Math.Max(0, index - 1);
            // Inserting at the front puts the new link at position 0, between the new first note
            // and the old first note.
            if (index == 0 && _transitions.Count > 0)
            {
                transitionIndex = 0;
            }
            else if (index >= _notes.Count - 1)
            {
                // Inserting at the end appends the new link after every existing transition.
                transitionIndex = _transitions.Count;
            }

            _transitions.Insert(transitionIndex, BowingStyle.Detache);
        }
    }

    /// <summary>Removes a note at the given index along with its adjacent transition (if applicable).</summary>
    /// <param name="index">Zero-based index of the note to remove.</param>
    /// <exception cref="ArgumentOutOfRangeException">Index is out of range.</exception>
    /// <remarks>
    /// Removes the transition at min(index, transition count - 1).
    /// </remarks>
    public void RemoveNote(int index)
    {
        // Unlike InsertNote, index equal to the count is rejected, because there is no note there
        // to remove.
        if (index < 0 || index >= _notes.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        _notes.RemoveAt(index);
        _effects.RemoveAt(index);
        // Removing the only note leaves no transitions, and this guard skips the removal so the
        // list does not go below zero.
        if (_transitions.Count > 0)
        {
            // The link after the removed note is dropped, or the last link when the last note is
            // removed; with 4 notes and index 3 that is transition 2.
            int transitionIndex = Math.Min(index, _transitions.Count - 1);
            _transitions.RemoveAt(transitionIndex);
        }
    }

    /// <summary>
    /// Replaces an existing note with a new note.
    /// </summary>
    /// <param name="oldNote">The note to replace.</param>
    /// <param name="newNote">The replacement note.</param>
    /// <returns><see langword="true" /> if the old note was found and replaced; otherwise <see langword="false" />.</returns>
    public bool ReplaceNote(NoteEvent oldNote, NoteEvent newNote)
    {
        // Only the first equal note is replaced, and the effect and transitions at that index are
        // left as they were.
        int index = _notes.IndexOf(oldNote);
        if (index < 0)
        {
            return false;
        }

        _notes[index] = newNote;
        return true;
    }

    /// <summary>Assigns an effect to the note at the given index.</summary>
    /// <param name="noteIndex">Zero-based note index.</param>
    /// <param name="effect">The note effect to assign.</param>
    /// <exception cref="ArgumentOutOfRangeException">Note index is out of range.</exception>
    public void SetEffect(int noteIndex, NoteEffect effect)
    {
        if (noteIndex < 0 || noteIndex >= _effects.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(noteIndex));
        }

        _effects[noteIndex] = effect;
    }

    /// <summary>Changes the bowing style at the transition before the given note index.</summary>
    /// <param name="index">Zero-based transition index (0 links the first two notes).</param>
    /// <param name="style">The new bowing style.</param>
    /// <exception cref="ArgumentOutOfRangeException">Index is out of range.</exception>
    public void SetTransition(int index, BowingStyle style)
    {
        // Transition indices run from 0 to note count minus 2, so a stroke with fewer than two
        // notes rejects every index.
        if (index < 0 || index >= _transitions.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        _transitions[index] = style;
    }

    /// <summary>Transposes every note in this bow stroke by the given number of semitones.</summary>
    /// <param name="semitones">Semitone offset (positive up, negative down).</param>
    public void Transpose(int semitones)
    {
        _notes.TransposeAll(semitones);
    }
}
