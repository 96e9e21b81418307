/*
 * Declares the JSON shapes of a composition record, with System.Text.Json mapping each property to
 * the camelCase key in its JsonPropertyName attribute. A Composition holds its sections, an
 * optional tempo range and an optional creator, and each Section points to generators and presets
 * through Reference entries. Properties marked nullable stay null when their key is absent, while
 * the others keep their initializer or read as 0.
 */
using System.Text.Json.Serialization;
using App.ArticulationMapping;
using la;

namespace Catalog.Sync;

internal sealed class Composition
{
	[JsonPropertyName("createdBy")]
	public CreatorModel? CreatedBy { get; set; }

	[JsonPropertyName("description")]
	public string? Description { get; set; }

	[JsonPropertyName("genres")]
	public Genre[]? Genres { get; set; }

	[JsonPropertyName("id")]
	public string Id { get; set; } = Defaults.E();

	[JsonPropertyName("name")]
	public string Name { get; set; } = Defaults.E();

	/// <summary>
	/// A missing "sections" key leaves a zero-length array, so callers can loop over it without a
	/// null check.
	/// </summary>
	[JsonPropertyName("sections")]
	public Section[] Sections { get; set; } = global::System.Array.Empty<Section>();

	[JsonPropertyName("tags")]
	public string[]? Tags { get; set; }

	[JsonPropertyName("tempoRange")]
	public TempoRange? TempoRange { get; set; }

	[JsonPropertyName("timeSignature")]
	public string? TimeSignature { get; set; }

	[JsonPropertyName("version")]
	public int Version { get; set; }
}

internal sealed class Section
{
	[JsonPropertyName("bars")]
	public int Bars { get; set; }

	[JsonPropertyName("chordProgressionRef")]
	public string? ChordProgressionRef { get; set; }

	[JsonPropertyName("energyLevel")]
	public double EnergyLevel { get; set; }

	[JsonPropertyName("generatorRefs")]
	public Reference[]? GeneratorRefs { get; set; }

	[JsonPropertyName("instruments")]
	public string[]? Instruments { get; set; }

	[JsonPropertyName("presetRefs")]
	public Reference[]? PresetRefs { get; set; }

	[JsonPropertyName("role")]
	public string Role { get; set; } = Defaults.E();
}

internal sealed class Reference
{
	[JsonPropertyName("category")]
	public string Category { get; set; } = Defaults.E();

	[JsonPropertyName("id")]
	public string Id { get; set; } = Defaults.E();

	[JsonPropertyName("type")]
	public string Type { get; set; } = Defaults.E();
}

internal sealed class TempoRange
{
	[JsonPropertyName("max")]
	public int Max { get; set; }

	[JsonPropertyName("min")]
	public int Min { get; set; }
}

/// <summary>
/// Pattern uses this same type, so a creator has one shape on both compositions and patterns.
/// </summary>
internal sealed class CreatorModel
{
	[JsonPropertyName("id")]
	public string Id { get; set; } = Defaults.E();

	[JsonPropertyName("name")]
	public string? Name { get; set; }

	[JsonPropertyName("pictureUrl")]
	public string? PictureUrl { get; set; }
}
