/*
 * Holds a track's extra properties in one dictionary keyed by TrackPropertyKey instances, storing
 * values as object and casting them back to the key's T on read. The key class does not override
 * equality, so lookups match by reference: two keys built with the same name are separate entries.
 */
namespace Tortarix.Sequencer.Model;

/// <summary>
/// The extensible persisted property set on a <see cref="Track"/>.
/// </summary>
public sealed class TrackPropertyBag
{
    private readonly Dictionary<object, object> _values = new();

    public bool IsEmpty => _values.Count == 0;

    public int Count => _values.Count;

    public IEnumerable<KeyValuePair<object, object>> Entries => _values;

    public void Clear() => _values.Clear();

    public T Get<T>(TrackPropertyKey<T> key, T defaultValue = default!) =>
        _values.TryGetValue(key, out var value) ? (T)value : defaultValue;

    public bool Has<T>(TrackPropertyKey<T> key) => _values.ContainsKey(key);

    public void Remove<T>(TrackPropertyKey<T> key) => _values.Remove(key);

    public void Set<T>(TrackPropertyKey<T> key, T value) => _values[key] = value!;

    public bool TryGet<T>(TrackPropertyKey<T> key, out T value)
    {
        if (_values.TryGetValue(key, out var raw))
        {
            value = (T)raw;
            return true;
        }

        value = default!;
        return false;
    }
}
