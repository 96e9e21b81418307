using System.Collections.Immutable;

namespace Tortarix.Catalog.Patterns;

/// <summary>
/// A catalog chord progression: 1-based scale degrees, with a quality name and a length in beats
/// per chord where the entry gives them.
/// </summary>
public sealed record ChordProgressionDefinition
{
    public ImmutableArray<string> Alterations { get; init; } = [];
    public AuthorInfo? CreatedBy { get; init; }
    public ImmutableArray<int> Degrees { get; init; } = [];
    public string? Description { get; init; }
    public ImmutableArray<double> DurationBeats { get; init; } = [];
    public ImmutableArray<string> Genres { get; init; } = [];
    public required string Id { get; init; }
    public required string Name { get; init; }
    public ImmutableArray<string> Qualities { get; init; } = [];
    public ImmutableArray<string> SectionAffinity { get; init; } = [];
    public ImmutableArray<string> Tags { get; init; } = [];
    public string? Tonality { get; init; }
    public int Version { get; init; }
}
