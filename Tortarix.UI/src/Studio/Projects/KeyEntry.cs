using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;

namespace Tortarix.UI.Studio.Projects;

/// <summary>A key the pickers offer.</summary>
public sealed class KeyEntry(MusicalKey key)
{
    public MusicalKey Key { get; } = key;
    public string DisplayName => Key.ToString();

    /// <summary>
    /// The keys every picker lists, and whose index the settings store: the twelve major keys
    /// from C upward, then the twelve minor keys from C upward.
    /// </summary>
    public static KeyEntry[] All { get; } =
    [
        .. Enum.GetValues<PitchClass>().Select(p => new KeyEntry(new MusicalKey(Scale.Major(p)))),
        .. Enum.GetValues<PitchClass>().Select(p => new KeyEntry(new MusicalKey(Scale.NaturalMinor(p)))),
    ];

    public override string ToString() => DisplayName;
}
