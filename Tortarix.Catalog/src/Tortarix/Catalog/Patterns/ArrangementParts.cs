namespace Tortarix.Catalog.Patterns;

/// <summary>The tempo span an arrangement suits, in BPM.</summary>
public sealed record ArrangementTempoRange
{
    public int Min { get; init; }
    public int Max { get; init; }
}

/// <summary>A reference from an arrangement section to another catalog entry.</summary>
public sealed record ArrangementCatalogRef
{
    public required string Category { get; init; }
    public required string Type { get; init; }
    public required string Id { get; init; }
}
