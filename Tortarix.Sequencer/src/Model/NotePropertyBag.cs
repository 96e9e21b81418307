using System.Collections.Generic;
using System.Linq;

namespace Tortarix.Sequencer.Model;

/// <summary>Typed property key for a note index inside a track's <see cref="Pattern"/> event list.</summary>
public sealed class NotePropertyKey<T>
{
    public NotePropertyKey(string name) { Name = name; }

    public string Name { get; }

    public override string ToString() => Name;
}

/// <summary>Well-known per-note property keys.</summary>
public static class NoteProperties
{
    public static readonly NotePropertyKey<bool> VelocityManual = new("velocity-manual");
    public static readonly NotePropertyKey<string> GeneratedBy = new("generated-by");
    public static readonly NotePropertyKey<string> GenerationId = new("generation-id");

    /// <summary>Note is protected from regeneration. Inverse of the "Generated" attribute — absence means generative, present-true means locked.</summary>
    public static readonly NotePropertyKey<bool> Locked = new("locked");

    /// <summary>Signed semitone correction applied to a drum hit during regeneration (post-GS-snap). Used to roll "unusual" hits back to the GS kit shape while preserving timing changes.</summary>
    public static readonly NotePropertyKey<float> Correction = new("correction");
}

/// <summary>
/// Sparse per-note metadata owned by a <see cref="Pattern"/>. Identified by the note's current index in
/// the pattern's event list. Lives in <c>Tortarix.Sequencer</c> rather than in the chord-progression
/// model so that note provenance stays valid across arrangement edits and pattern remapping.
/// </summary>
public sealed class NotePropertyBag
{
    /// <summary>
    /// Keyed by note index, then by the key object itself, so two keys with the same name are still
    /// distinct entries.
    /// </summary>
    private readonly Dictionary<int, Dictionary<object, object?>> _data = new();

    public bool HasAny => _data.Count > 0;

    public IEnumerable<int> NoteIndices => _data.Keys;

    public void Clear() => _data.Clear();

    public NotePropertyBag Clone()
    {
        var clone = new NotePropertyBag();
        clone.CopyFrom(this);
        return clone;
    }

    public void CopyFrom(NotePropertyBag source)
    {
        // Copies each inner dictionary so later edits to the clone leave the source untouched;
        // existing entries not in the source are kept.
        foreach (var (noteIndex, dict) in source._data)
            _data[noteIndex] = new Dictionary<object, object?>(dict);
    }

    public T? Get<T>(int noteIndex, NotePropertyKey<T> key, T? defaultValue = default)
    {
        if (!_data.TryGetValue(noteIndex, out var dict)) return defaultValue;
        if (!dict.TryGetValue(key, out var obj)) return defaultValue;
        // A value stored under the key always has the key's type, so this cast only fails for a
        // mismatched generic argument.
        return (T?)obj;
    }

    public bool Has<T>(int noteIndex, NotePropertyKey<T> key)
        => _data.TryGetValue(noteIndex, out var dict) && dict.ContainsKey(key);

    /// <summary>Shift bag entries at/after <paramref name="insertedIndex"/> one step up, to track a
    /// note insertion into the pattern's event list. Caller is responsible for the actual list insert.</summary>
    public void OnNoteInserted(int insertedIndex)
    {
        // Highest index moves first so that k+1 is already free when each entry lands; ascending
        // order would overwrite the next entry.
        var keys = _data.Keys.Where(k => k >= insertedIndex).OrderByDescending(k => k).ToList();
        foreach (var k in keys)
        {
            var v = _data[k];
            _data.Remove(k);
            _data[k + 1] = v;
        }
    }

    /// <summary>Drop bag entries at <paramref name="removedIndex"/> and shift any above it down one step,
    /// to track a note removal from the pattern's event list.</summary>
    public void OnNoteRemoved(int removedIndex)
    {
        // The removed note's entries go first, which frees the slot that the next index moves
        // into.
        _data.Remove(removedIndex);
        // Ascending order here frees k-1 before each move, the mirror of the insert case.
        var keys = _data.Keys.Where(k => k > removedIndex).OrderBy(k => k).ToList();
        foreach (var k in keys)
        {
            var v = _data[k];
            _data.Remove(k);
            _data[k - 1] = v;
        }
    }

    public void Remove<T>(int noteIndex, NotePropertyKey<T> key)
    {
        if (!_data.TryGetValue(noteIndex, out var dict)) return;
        dict.Remove(key);
        // Empty per-note dictionaries are dropped so HasAny and NoteIndices reflect only notes
        // that still carry data.
        if (dict.Count == 0) _data.Remove(noteIndex);
    }

    public void RemoveAll(int noteIndex) => _data.Remove(noteIndex);

    public void Set<T>(int noteIndex, NotePropertyKey<T> key, T value)
    {
        if (!_data.TryGetValue(noteIndex, out var dict))
        {
            dict = new Dictionary<object, object?>();
            _data[noteIndex] = dict;
        }
        dict[key] = value;
    }
}
