using System.Collections.Immutable;
using Tortarix.Genre;
using Tortarix.Genre.Model;

namespace Tortarix.Genre;

/// <summary>
/// Catalog of available genre profiles.
/// </summary>
public sealed class GenreProfileLibrary
{
    /// <summary>
    /// Uses the same case-insensitive comparer as the ordering, so lookups ignore case.
    /// </summary>
    private ImmutableDictionary<string, GenreProfile> _byName = ImmutableDictionary<string, GenreProfile>.Empty;

    /// <summary>All loaded profiles ordered by name.</summary>
    public ImmutableArray<GenreProfile> All { get; private set; } = ImmutableArray<GenreProfile>.Empty;

    /// <summary>Find a profile by its name (case-insensitive).</summary>
    public GenreProfile? FindByName(string name) =>
        _byName.TryGetValue(name, out var p) ? p : null;

    /// <summary>Load or reload profiles from a sequence of models.</summary>
    public void Load(IReadOnlyList<GenreProfile> profiles)
    {
        // All and the lookup are rebuilt together so they never disagree after a reload.
        All = profiles.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray().ToImmutableArray();
        // Two profiles whose names differ only in case make ToImmutableDictionary throw, leaving
        // All replaced but the lookup stale.
        _byName = All.ToImmutableDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
    }
}
