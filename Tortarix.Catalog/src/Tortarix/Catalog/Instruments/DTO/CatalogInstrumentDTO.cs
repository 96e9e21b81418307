using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Catalog.Utils;

namespace Tortarix.Catalog.Instruments.DTO;

/// <summary>One instrument package the catalog offers, with the files that make it up.</summary>
public sealed record CatalogInstrumentDTO
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter<InstrumentFormatType>))]
    public InstrumentFormatType FormatType { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter<GeneralMidiFamily>))]
    public GeneralMidiFamily MidiFamily { get; init; }
    public string Vendor { get; init; } = "";
    public string Category { get; init; } = "";
    public string License { get; init; } = "";
    [JsonConverter(typeof(JsonStringEnumConverter<Tier>))]
    public Tier Tier { get; init; }
    public string Attribution { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>Download size in megabytes.</summary>
    public double PackageSize { get; init; }
    public ImmutableArray<DownloadableFile> Files { get; init; } = [];
}
