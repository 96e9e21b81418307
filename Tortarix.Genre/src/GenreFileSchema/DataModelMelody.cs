/*
 * Defines two nested melody objects: weights for melody rules, and a preferred octave span.
 */
using System.Text.Json.Serialization;
using Tortarix.Genre.Model;

namespace GenreFileSchema;

/// <summary>
/// Each weight is nullable, so an omitted rule stays null rather than reading as weight 0.
/// </summary>
internal sealed class RuleWeights
{
    [JsonPropertyName("chordToneEmphasis")]
    public double? ChordToneEmphasis { get; set; }

    [JsonPropertyName("leapResolution")]
    public double? LeapResolution { get; set; }

    [JsonPropertyName("rangeConstraint")]
    public double? RangeConstraint { get; set; }

    [JsonPropertyName("repetitionAvoidance")]
    public double? RepetitionAvoidance { get; set; }

    [JsonPropertyName("stepwiseMotion")]
    public double? StepwiseMotion { get; set; }

    [JsonPropertyName("tendencyTone")]
    public double? TendencyTone { get; set; }
}

/// <summary>
/// Both bounds are plain ints, so a missing key reads as 0, and Low is not checked against High.
/// </summary>
internal sealed class OctaveRange
{
    [JsonPropertyName("high")]
    public int High { get; set; }

    [JsonPropertyName("low")]
    public int Low { get; set; }
}
