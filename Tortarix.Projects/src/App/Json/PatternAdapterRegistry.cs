using Formatting;
using Tortarix.Sequencer.Model;
using Model;

namespace App.Json;

/// <summary>
/// Bidirectional pattern conversion between runtime patterns and persisted data.
/// Each pattern kind has a dedicated adapter; unmatched types throw.
/// </summary>
internal static class PatternAdapterRegistry
{
    /// <summary>
    /// Every adapter needs a unique model type, data type and name; the dictionaries below throw at
    /// type initialisation on any duplicate.
    /// </summary>
    private static readonly IReadOnlyList<ITrackPatternBinding> Converters = new ReadOnlyArrayWrapper<ITrackPatternBinding>(new ITrackPatternBinding[]
    {
        new PatternAdapter(),
        new DrumPatternAdapter(),
        new GuitarSectionAdapter(),
        new WindPatternMapper(),
        new BowedStringsTrackMapper(),
        new AudioClipTrackMapper(),
        new VoicePatternMapper(),
    });

    // Look-up tables, built once.
    private static readonly Dictionary<Type, ITrackPatternBinding> ByPatternType =
        Converters.ToDictionary(c => c.ModelType);

    private static readonly Dictionary<Type, ITrackPatternBinding> ByDtoType =
        Converters.ToDictionary(c => c.ValueType);

    private static readonly Dictionary<string, ITrackPatternBinding> ByKind =
        Converters.ToDictionary(c => c.Name);

    public static IReadOnlyList<ITrackPatternBinding> Adapters => Converters;

    /// <summary>Converts a runtime pattern into its data. Throws on unmatched pattern type.</summary>
    public static Node ResolveData(ITrackPattern pattern)
    {
        // Lookup is by exact runtime type, so a subclass of a registered pattern type is not
        // matched.
        if (!ByPatternType.TryGetValue(pattern.GetType(), out var c))
        {
            throw new InvalidOperationException(StringTable.DecodedString115() + pattern.GetType().Name + StringTable.DecodedString75());
        }

        return c.FromTrackPattern(pattern);
    }

    /// <summary>Converts data into its runtime pattern. Throws on unmatched data type.</summary>
    public static ITrackPattern ResolveTrackPattern(Node dto)
    {
        // As above, only the exact data type registered by an adapter matches.
        if (!ByDtoType.TryGetValue(dto.GetType(), out var c))
        {
            throw new InvalidOperationException(StringTable.DecodedString116() + dto.GetType().Name + StringTable.DecodedString75());
        }

        return c.ToTrackPattern(dto);
    }

    /// <summary>Returns the adapter name for a data type.</summary>
    public static string ResolveTypeName(Type dtoType)
    {
        // Unlike ResolveAdapter, an unknown data type throws here instead of returning null.
        if (!ByDtoType.TryGetValue(dtoType, out var c))
        {
            throw new InvalidOperationException(StringTable.DecodedString116() + dtoType.Name + StringTable.DecodedString75());
        }

        return c.Name;
    }

    /// <summary>Returns the data type for an adapter name, or null when none matches.</summary>
    public static Type? ResolveAdapter(string kind)
    {
        // An unknown kind name returns null so the caller can decide how to handle it.
        if (!ByKind.TryGetValue(kind, out var c))
        {
            return null;
        }

        return c.ValueType;
    }
}
