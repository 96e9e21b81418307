/*
 * Gives an optional relative weight for each note length, from whole down to sixteenth; an omitted
 * length stays null.
 */
using System.Text.Json.Serialization;
using Tortarix.Genre.Model;

namespace GenreFileSchema;

internal sealed class NoteLengthBias
{
    [JsonPropertyName("eighth")]
    public double? Eighth { get; set; }

    [JsonPropertyName("half")]
    public double? Half { get; set; }

    [JsonPropertyName("quarter")]
    public double? Quarter { get; set; }

    [JsonPropertyName("sixteenth")]
    public double? Sixteenth { get; set; }

    [JsonPropertyName("whole")]
    public double? Whole { get; set; }
}
