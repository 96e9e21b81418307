using System.Collections.Immutable;

namespace Tortarix.Catalog.ArticulationMaps;

/// <summary>
/// How a plug-in instrument switches articulations. A map without an instrument name is the
/// plug-in's default.
/// </summary>
public sealed record CatalogArticulationMapDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string PluginId { get; init; }
    public string? InstrumentId { get; init; }
    public string? InstrumentName { get; init; }
    public ArticulationFamily Family { get; init; }
    public required string DefaultArticulation { get; init; }
    public ImmutableArray<CatalogArticulationEntry> Entries { get; init; } = [];
}

/// <summary>One articulation and the MIDI messages that select it.</summary>
public sealed record CatalogArticulationEntry
{
    public required string Articulation { get; init; }
    public ImmutableArray<CatalogMidiTrigger> Triggers { get; init; } = [];
}

/// <summary>A keyswitch note, control change or program change; the members its type needs are set.</summary>
public sealed record CatalogMidiTrigger
{
    public required string Type { get; init; }
    public int? Note { get; init; }
    public int? Channel { get; init; }
    public int? LeadTimeMs { get; init; }
    public int? Controller { get; init; }
    public int? Value { get; init; }
    public int? Program { get; init; }
}
