/*
 * Describes an articulation map read with System.Text.Json: an Instrument holds Articulation
 * entries, and each entry lists the Trigger messages that select it. Every property binds to a
 * camelCase JSON key through JsonPropertyName, and initializers supply the value when a key is
 * missing.
 */
#pragma warning disable

using System.Text.Json.Serialization;

namespace App.ArticulationMapping;

internal sealed class Instrument
{
    [JsonPropertyName("defaultArticulation")]
    public string DefaultArticulation { get; set; } = "standard";

    [JsonPropertyName("entries")]
    public Articulation[] Entries { get; set; } = [];

    [JsonPropertyName("family")]
    public string Family { get; set; } = "unknown";

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>
    /// Unlike the other strings, InstrumentId and InstrumentName have no initializer, so they stay
    /// null when the JSON omits them.
    /// </summary>
    [JsonPropertyName("instrumentId")]
    public string InstrumentId { get; set; }

    [JsonPropertyName("instrumentName")]
    public string InstrumentName { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("pluginId")]
    public string PluginId { get; set; } = "";
}

internal sealed class Articulation
{
    [JsonPropertyName("articulation")]
    public string ArticulationName { get; set; } = "";

    [JsonPropertyName("triggers")]
    public Trigger[] Triggers { get; set; } = [];
}

internal sealed class Trigger
{
    /// <summary>
    /// Each number is nullable so that a missing key reads as null and stays distinct from an
    /// explicit 0, such as channel 0.
    /// </summary>
    [JsonPropertyName("channel")]
    public int? Channel { get; set; }

    [JsonPropertyName("controller")]
    public int? Controller { get; set; }

    [JsonPropertyName("leadTimeMs")]
    public int? LeadTimeMs { get; set; }

    [JsonPropertyName("note")]
    public int? Note { get; set; }

    [JsonPropertyName("program")]
    public int? Program { get; set; }

    [JsonPropertyName("type")]
    public string TriggerType { get; set; } = "";

    [JsonPropertyName("value")]
    public int? Value { get; set; }
}
