using System.Text.Json.Serialization;

namespace App.ArticulationMapping;

/// <summary>A genre a catalog entry belongs to, by its main genre's name.</summary>
internal sealed class Genre
{
    [JsonPropertyName("mainGenre")]
    public string MainGenre { get; set; } = la.Defaults.E();
}
