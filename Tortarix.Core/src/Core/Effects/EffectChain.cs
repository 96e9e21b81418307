/*
 * Holds an ordered list of effect settings that can be edited by index or by slot; slot lookups
 * act only on the first matching entry.
 */
namespace Tortarix.Core.Effects;

public sealed class EffectChain
{
    private readonly List<AudioEffectSettings> _effects = [];

    public int Count => _effects.Count;

    public IReadOnlyList<AudioEffectSettings> Effects => _effects;

    public void Add(AudioEffectSettings settings) => _effects.Add(settings);

    public void Clear() => _effects.Clear();

    public AudioEffectSettings? Get(AudioEffectSlot slot) =>
        _effects.Find(e => e.Slot == slot);

    /// <summary>
    /// Lazy query over the live list; changing the chain while enumerating it throws.
    /// </summary>
    public IEnumerable<AudioEffectSettings> GetAll(AudioEffectSlot slot) =>
        _effects.Where(e => e.Slot == slot);

    public void Insert(int index, AudioEffectSettings settings) =>
        _effects.Insert(index, settings);

    public void RemoveAt(int index) => _effects.RemoveAt(index);

    public void Replace(int index, AudioEffectSettings settings) =>
        _effects[index] = settings;

    /// <summary>
    /// Null removes the first match if there is one; otherwise the match is replaced in place, or
    /// the settings are appended at the end.
    /// </summary>
    public void Set(AudioEffectSlot slot, AudioEffectSettings? settings)
    {
        int index = _effects.FindIndex(e => e.Slot == slot);
        if (settings is null)
        {
            if (index >= 0)
                _effects.RemoveAt(index);
        }
        else if (index >= 0)
        {
            _effects[index] = settings;
        }
        else
        {
            _effects.Add(settings);
        }
    }
}
