using System.Collections.Immutable;

namespace Tortarix.Catalog.Patterns;

/// <summary>A catalog bass pattern: step lengths in sixteenths over scale degrees.</summary>
public sealed record BassPatternDefinition
{
    public AuthorInfo? CreatedBy { get; init; }
    public ImmutableArray<int> Degrees { get; init; } = [];
    public string? Description { get; init; }
    public ImmutableArray<string> Genres { get; init; } = [];
    public required string Id { get; init; }
    public required string Name { get; init; }
    public ImmutableArray<string> SectionAffinity { get; init; } = [];
    public ImmutableArray<double> Steps { get; init; } = [];
    public int StepsPerBar { get; init; } = 16;
    public ImmutableArray<string> Tags { get; init; } = [];
    public string TimeSignature { get; init; } = "4/4";
    public int Version { get; init; }
}
