/*
 * Tune profile data exchanged as JSON, with each property bound to its camelCase key through
 * JsonPropertyName; the class holds data only and has no behavior.
 */
using Catalog.Sync;
using System.Text.Json.Serialization;

namespace App.ArticulationMapping
{
    sealed class TuneProfile
    {
        [JsonPropertyName("createdBy")]
        public CreatorModel? CreatedBy { get; set; }
        [JsonPropertyName("degrees")]
        public int[]? Degrees { get; set; }
        [JsonPropertyName("description")]
        public string? Description { get; set; }
        [JsonPropertyName("dynamicCurve")]
        public string? DynamicCurve { get; set; }
        [JsonPropertyName("dynamicEnd")]
        public string? DynamicEnd { get; set; }
        [JsonPropertyName("dynamicStart")]
        public string? DynamicStart { get; set; }
        [JsonPropertyName("genres")]
        public Genre[]? Genres { get; set; }
        /// <summary>
        /// Id and Name start from la.Defaults.E() rather than null, so they are non-nullable, and
        /// JSON that omits either key keeps this initial value.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = la.Defaults.E();
        [JsonPropertyName("name")]
        public string Name { get; set; } = la.Defaults.E();
        /// <summary>
        /// Rhythm starts as an empty array, so a profile read without a "rhythm" key still has a
        /// non-null array.
        /// </summary>
        [JsonPropertyName("rhythm")]
        public double[] Rhythm { get; set; } = [];
        [JsonPropertyName("sectionAffinity")]
        public string[]? SectionAffinity { get; set; }
        [JsonPropertyName("subfamily")]
        public string? Subfamily { get; set; }
        [JsonPropertyName("tags")]
        public string[]? Tags { get; set; }
        [JsonPropertyName("toneMode")]
        public string? ToneMode { get; set; }
        [JsonPropertyName("tonguing")]
        public string[]? Tonguing { get; set; }
        [JsonPropertyName("velocities")]
        public double[]? Velocities { get; set; }
        /// <summary>
        /// As a plain int, Version reads as 0 when the "version" key is absent.
        /// </summary>
        [JsonPropertyName("version")]
        public int Version { get; set; }
    }
}
