namespace Tortarix.Sequencer.Model;

/// <summary>
/// Mutable per-pattern storage for continuous-controller overrides:
/// CC numbers → normalised 0..1 values.
/// </summary>
public sealed class CcOverrideSet
{
    private Dictionary<int, float>? _overrides; // null until the first Set call

    /// <summary>
    /// True both when no override was ever set and when a loaded dictionary holds no entries.
    /// </summary>
    public bool IsEmpty => _overrides is not { Count: > 0 };

    /// <summary>Read-only view of the current overrides; null when none were ever set.</summary>
    public IReadOnlyDictionary<int, float>? AsDictionary => _overrides;

    /// <summary>
    /// Setting the same CC number again replaces its earlier value instead of adding a duplicate.
    /// </summary>
    public void Set(int ccNumber, float value)
    {
        _overrides ??= new Dictionary<int, float>();
        _overrides[ccNumber] = value;
    }

    /// <summary>
    /// Drops the dictionary, so AsDictionary reads null again, just as before the first Set.
    /// </summary>
    public void Clear() => _overrides = null;

    /// <summary>
    /// Reconstruct from a serialised override dictionary. Takes ownership of the supplied dictionary.
    /// </summary>
    public void Load(Dictionary<int, float> overrides) => _overrides = overrides;
}
