/*
 * Describes the JSON shape of a pattern record for System.Text.Json and reuses CreatorModel from
 * the composition types. Degrees and Steps start as zero-length arrays when their keys are absent,
 * while OctaveOffsets, SectionAffinity and Tags stay null.
 */
using System.Text.Json.Serialization;
using App.ArticulationMapping;
using la;

namespace Catalog.Sync;

internal sealed class Pattern
{
    [JsonPropertyName("createdBy")]
    public CreatorModel? CreatedBy { get; set; }

    [JsonPropertyName("degrees")]
    public int[] Degrees { get; set; } = global::System.Array.Empty<int>();

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("genres")]
    public Genre[]? Genres { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = Defaults.E();

    [JsonPropertyName("name")]
    public string Name { get; set; } = Defaults.E();

    [JsonPropertyName("octaveOffsets")]
    public int[]? OctaveOffsets { get; set; }

    [JsonPropertyName("sectionAffinity")]
    public string[]? SectionAffinity { get; set; }

    [JsonPropertyName("steps")]
    public double[] Steps { get; set; } = global::System.Array.Empty<double>();

    /// <summary>
    /// This reads as 0 when the key is absent, and nothing here ties it to the length of Steps or
    /// Degrees.
    /// </summary>
    [JsonPropertyName("stepsPerBar")]
    public int StepsPerBar { get; set; }

    [JsonPropertyName("tags")]
    public string[]? Tags { get; set; }

    [JsonPropertyName("timeSignature")]
    public string? TimeSignature { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
