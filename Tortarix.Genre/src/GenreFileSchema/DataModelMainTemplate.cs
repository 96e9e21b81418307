/*
 * Describes the top-level shape of a genre JSON document for System.Text.Json, with each property
 * bound to a fixed camelCase key through JsonPropertyName. The serializer fills nested objects
 * such as TempoRange, and the ensemble, generator and section types, as it walks the document.
 * Nullable numbers keep an absent key apart from an explicit zero.
 */
using System.Text.Json.Serialization;
using Tortarix.Genre.Model;

namespace GenreFileSchema;

internal sealed class GenreFile
{
    [JsonPropertyName("createdBy")]
    public NamedImage CreatedBy { get; set; }

    [JsonPropertyName("defaultArrangement")]
    public string[] DefaultArrangement { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("generators")]
    public GenerationParameters Generators { get; set; }

    /// <summary>
    /// Stays null when the key is absent, so callers can tell "not given" from 0.
    /// </summary>
    [JsonPropertyName("harmonicRhythm")]
    public double? HarmonicRhythm { get; set; }

    /// <summary>
    /// The string-table default applies only when the key is missing; an explicit JSON null still
    /// overwrites it with null.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Strings.StringTable.GetString004();

    [JsonPropertyName("instruments")]
    public EnsemblePresets Instruments { get; set; }

    /// <summary>
    /// The C# name differs from its JSON key "mainGenre", so search by the key when matching
    /// documents.
    /// </summary>
    [JsonPropertyName("mainGenre")]
    public MainGenre GenreCategory { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = Strings.StringTable.GetString004();

    [JsonPropertyName("profiles")]
    public Dictionary<string, string> Profiles { get; set; }

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("sections")]
    public Dictionary<string, StyleTemplate> Sections { get; set; }

    [JsonPropertyName("swingRatio")]
    public double? SwingRatio { get; set; }

    [JsonPropertyName("tempoRange")]
    public TempoRange Tempo { get; set; }

    [JsonPropertyName("timeSignature")]
    public string TimeSignature { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}

/// <summary>
/// Min and Max default to 80 and 140 when their keys are absent; nothing here checks that Min is at
/// most Max.
/// </summary>
internal sealed class TempoRange
{
    [JsonPropertyName("max")]
    public int Max { get; set; } = 140;

    [JsonPropertyName("min")]
    public int Min { get; set; } = 80;
}
