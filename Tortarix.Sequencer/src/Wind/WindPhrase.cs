using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Wind;

/// <summary>
/// A phrase: a sequence of notes with inter-note articulation encoding.
/// Transition i-1→i defines how note i is articulated relative to note i-1.
/// First note's articulation comes from the pattern's ToneMode.
/// </summary>
public sealed class WindPhrase
{
    private readonly List<NoteEvent> _notes = [];
    private readonly List<WindArticulationType> _transitions = [];

    /// <summary>Phrase start position in ticks.</summary>
    public long StartTick { get; set; }

    /// <summary>Phrase dynamic envelope: start/end dynamics with curve shape.</summary>
    public DynamicEnvelope Dynamics { get; set; } = new();

    /// <summary>End tick = last note's end (start + duration).</summary>
    public long EndTick
    {
        // Taken from the last note in the list, not the latest ending, so notes that are out of
        // order or overlapping can give a shorter phrase.
        get => _notes.Count == 0 ? StartTick : _notes[^1].EndTick;
    }

    /// <summary>Ordered note list (read-only access).</summary>
    public IReadOnlyList<NoteEvent> Notes => _notes;

    /// <summary>N-1 inter-note transitions, where [i] is the transition from Notes[i] to Notes[i+1].</summary>
    public IReadOnlyList<WindArticulationType> Transitions => _transitions;

    /// <summary>Copy this phrase with its notes, transitions and a cloned envelope.</summary>
    public WindPhrase Clone()
    {
        var copy = new WindPhrase { StartTick = StartTick, Dynamics = Dynamics.Clone() };
        // NoteEvent items are added as they are, so the copy holds the same items while only the
        // envelope is cloned.
        foreach (var note in _notes)
            copy._notes.Add(note);
        foreach (var t in _transitions)
            copy._transitions.Add(t);
        return copy;
    }

    /// <summary>Append a note. If this is not the first note, initializes the transition to Separate.</summary>
    public void AddNote(NoteEvent note)
    {
        // Keeps the rule of one transition fewer than notes.
        if (_notes.Count > 0)
            _transitions.Add(WindArticulationType.Tongue);
        _notes.Add(note);
    }

    /// <summary>Insert a note at the given index. When the phrase had notes before insertion,
    /// a Separate transition is inserted at the appropriate position.</summary>
    public void InsertNote(int index, NoteEvent note)
    {
        if (index < 0 || index > _notes.Count)
            throw new ArgumentOutOfRangeException(nameof(index));

        _notes.Insert(index, note);

        // Transition insertion: if phrase already had ≥1 note before this insertion,
        // insert a Separate transition at the position between notes index-1 and index.
        if (_notes.Count > 1)
        {
            // Inserting in the middle at index k puts the new transition at k-1, shifting the old
            // transition k-1 (now joining the new note and the next one) up to k.
            int transitionIndex = Math.Max(0, index - 1);
            // Insert at 0 shifts everything; Separate default is correct.
            if (index == 0 && _transitions.Count > 0)
            {
                transitionIndex = 0;
            }
            // If inserted at end, append is handled naturally by Insert at count.
            else if (index >= _notes.Count - 1)
            {
                transitionIndex = _transitions.Count;
            }
            _transitions.Insert(transitionIndex, WindArticulationType.Tongue);
        }
    }

    /// <summary>Remove the note at the given index. Removes the adjacent transition.</summary>
    public void RemoveNote(int index)
    {
        if (index < 0 || index >= _notes.Count)
            throw new ArgumentOutOfRangeException(nameof(index));

        _notes.RemoveAt(index);

        // Remove an adjacent transition: prefer the outgoing transition (i → i+1)
        // unless we removed the last note, in which case remove the incoming one (i-1 → i).
        if (_transitions.Count > 0)
        {
            // Removing inside the phrase drops the outgoing transition, so the note before the gap
            // keeps its own outgoing transition; removing the last note drops its incoming one.
            int transitionIndex = Math.Min(index, _transitions.Count - 1);
            _transitions.RemoveAt(transitionIndex);
        }
    }

    /// <summary>Replace a note at the index of <paramref name="oldNote"/> with <paramref name="newNote"/>,
    /// preserving the transition at that position. Returns false if <paramref name="oldNote"/> is not found.</summary>
    public bool ReplaceNote(NoteEvent oldNote, NoteEvent newNote)
    {
        // IndexOf finds the first equal item, so with duplicate notes only the first is replaced.
        int idx = _notes.IndexOf(oldNote);
        if (idx < 0) return false;
        _notes[idx] = newNote;
        return true;
    }

    /// <summary>Set the transition between note index and index+1 to the specified articulation.</summary>
    public void SetTransition(int index, WindArticulationType articulation)
    {
        if (index < 0 || index >= _transitions.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        _transitions[index] = articulation;
    }

    /// <summary>Transpose all notes in this phrase by the given number of semitones.</summary>
    public void Transpose(int semitones) => _notes.TransposeAll(semitones);
}
