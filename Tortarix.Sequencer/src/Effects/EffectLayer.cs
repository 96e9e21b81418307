/*
 * Stores effects and content overrides in two dictionaries keyed by note index, each holding an
 * append-ordered list per note. Callers keep the keys aligned with the track by calling
 * OnNoteInserted and OnNoteRemoved as notes change. Remap builds a fresh layer when notes are
 * reordered or repeated. Readers such as the humanization plugin enumerate NoteIndices and pull
 * each note's effects by stage.
 */
using Tortarix.Core.Effects;

namespace Tortarix.Sequencer.Effects;

/// <summary>
/// Holds per-note effects that persist on the track.
/// Sequencer-level effects (keyed by note index) and note content overrides.
/// </summary>
public sealed class EffectLayer
{
    /// <summary>
    /// Lists are created on first Add and may hold several effects for one note, duplicates
    /// included.
    /// </summary>
    private readonly Dictionary<int, List<INoteEffect>> _effects = new();
    private readonly Dictionary<int, List<NoteEffectOverride>> _noteOverrides = new();

    /// <summary>
    /// Exposes the inner lists themselves, so callers can change them without going through
    /// AddOverride.
    /// </summary>
    public IReadOnlyDictionary<int, List<NoteEffectOverride>> AllNoteOverrides => _noteOverrides;

    /// <summary>
    /// Overrides alone make this true, so EffectPipeline.Apply still runs its plugins for a layer
    /// that holds only overrides.
    /// </summary>
    public bool HasEffects => _effects.Count > 0 || _noteOverrides.Count > 0;

    public bool HasNoteOverrides => _noteOverrides.Count > 0;

    public IEnumerable<int> NoteIndices => _effects.Keys;

    public IEnumerable<int> OverrideNoteIndices => _noteOverrides.Keys;

    public void Add(int noteIndex, INoteEffect effect)
    {
        if (!_effects.TryGetValue(noteIndex, out var list))
        {
            list = [];
            _effects[noteIndex] = list;
        }
        list.Add(effect);
    }

    public void AddOverride(int noteIndex, NoteEffectOverride effectOverride)
    {
        if (!_noteOverrides.TryGetValue(noteIndex, out var list))
        {
            list = [];
            _noteOverrides[noteIndex] = list;
        }
        list.Add(effectOverride);
    }

    public void Clear()
    {
        _effects.Clear();
        _noteOverrides.Clear();
    }

    public void CopyFrom(EffectLayer source)
    {
        foreach (var (key, list) in source._effects)
        {
            // ToList gives this layer its own list, so later adds on either layer stay separate,
            // though the effect objects are shared; keys absent from source are kept.
            _effects[key] = list.ToList();
        }

        foreach (var (key, list) in source._noteOverrides)
        {
            _noteOverrides[key] = list.ToList();
        }
    }

    public void ClearOverrides(int noteIndex) => _noteOverrides.Remove(noteIndex);

    public IReadOnlyList<INoteEffect> Get(int noteIndex)
    {
        // Returns the stored list itself, not a copy, or an empty collection when the note has no
        // effects.
        return _effects.TryGetValue(noteIndex, out var list) ? list : [];
    }

    public IEnumerable<INoteEffect> Get(int noteIndex, EffectStage stage)
    {
        if (!_effects.TryGetValue(noteIndex, out var list))
        {
            yield break;
        }

        foreach (var effect in list)
        {
            if (effect.Stage == stage)
            {
                yield return effect;
            }
        }
    }

    public IReadOnlyList<NoteEffectOverride> GetOverrides(int noteIndex)
    {
        return _noteOverrides.TryGetValue(noteIndex, out var list) ? list : [];
    }

    public void OnNoteInserted(int insertedIndex)
    {
        BumpIndices(_effects, insertedIndex);
        BumpIndices(_noteOverrides, insertedIndex);
    }

    public void OnNoteRemoved(int removedIndex)
    {
        ShiftIndices(_effects, removedIndex);
        ShiftIndices(_noteOverrides, removedIndex);
    }

    /// <summary>
    /// Creates a new EffectLayer with indices remapped. <paramref name="originalIndices"/> maps
    /// output position → source position. E.g. <c>[0, 2, 4]</c> keeps entries 0, 2, 4;
    /// <c>[4, 2, 0]</c> reverses; <c>[0, 0, 1, 1, 2, 2]</c> doubles.
    /// </summary>
    public EffectLayer Remap(IReadOnlyList<int> originalIndices)
    {
        var result = new EffectLayer();

        // A source index with no entry adds nothing, and one listed twice places the same effect
        // instances at both positions.
        for (var newIdx = 0; newIdx < originalIndices.Count; newIdx++)
        {
            var oldIdx = originalIndices[newIdx];

            if (_effects.TryGetValue(oldIdx, out var effects))
            {
                foreach (var e in effects)
                {
                    result.Add(newIdx, e);
                }
            }

            if (_noteOverrides.TryGetValue(oldIdx, out var overrides))
            {
                foreach (var o in overrides)
                {
                    result.AddOverride(newIdx, o);
                }
            }
        }

        return result;
    }

    public void RemoveAllBySource(string source)
    {
        // Keys are snapshotted first because RemoveBySource deletes a key once its list empties,
        // which would break a live enumeration.
        foreach (var key in _effects.Keys.ToList())
        {
            RemoveBySource(key, source);
        }
    }

    public void RemoveBySource(int noteIndex, string source)
    {
        if (!_effects.TryGetValue(noteIndex, out var list))
        {
            return;
        }

        _ = list.RemoveAll(e => e.Source == source);

        // Dropping the emptied key keeps HasEffects and NoteIndices from reporting notes with no
        // effects left; overrides are not touched.
        if (list.Count == 0)
        {
            _ = _effects.Remove(noteIndex);
        }
    }

    private static void BumpIndices<T>(Dictionary<int, List<T>> dict, int insertedIndex)
    {
        // Keys move up highest first, so moving k to k+1 never lands on a key still waiting to
        // move; e.g. keys {2, 3} with an insert at 2 become {3, 4}.
        foreach (var key in dict.Keys.Where(k => k >= insertedIndex).OrderByDescending(k => k).ToList())
        {
            var val = dict[key];
            _ = dict.Remove(key);
            dict[key + 1] = val;
        }
    }

    private static void ShiftIndices<T>(Dictionary<int, List<T>> dict, int removedIndex)
    {
        // The removed note's entries are discarded, then higher keys move down in ascending order
        // so each target slot is free; e.g. keys {1, 3, 4} with removal of 1 become {2, 3}.
        _ = dict.Remove(removedIndex);

        foreach (var key in dict.Keys.Where(k => k > removedIndex).OrderBy(k => k).ToList())
        {
            var val = dict[key];
            _ = dict.Remove(key);
            dict[key - 1] = val;
        }
    }
}
