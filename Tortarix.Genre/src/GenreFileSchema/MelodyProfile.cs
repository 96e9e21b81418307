/*
 * Holds the melody settings read from a genre JSON document. Optional scalars are nullable so an
 * omitted key stays null instead of false or 0. Note lengths, octave range and rule weights come
 * in as nested NoteLengthBias, OctaveRange and RuleWeights objects.
 */
using System.Text.Json.Serialization;
using Tortarix.Genre.Model;

namespace GenreFileSchema;

internal sealed class MelodyProfile
{
    [JsonPropertyName("allowChromaticNeighbors")]
    public bool? AllowChromaticNeighbors { get; set; }

    [JsonPropertyName("callAndResponse")]
    public double? CallAndResponse { get; set; }

    [JsonPropertyName("contour")]
    public string Contour { get; set; }

    [JsonPropertyName("maxGoodMelodyInterval")]
    public int? MaxGoodMelodyInterval { get; set; }

    [JsonPropertyName("maxLeapSemitones")]
    public int? MaxLeapSemitones { get; set; }

    /// <summary>
    /// Bound to JSON key "noteLengthBias"; the property name is shorter than the key.
    /// </summary>
    [JsonPropertyName("noteLengthBias")]
    public NoteLengthBias NoteLength { get; set; }

    [JsonPropertyName("ornamentProbability")]
    public double? OrnamentProbability { get; set; }

    [JsonPropertyName("phraseRepetition")]
    public double? PhraseRepetition { get; set; }

    [JsonPropertyName("preferredOctaveRange")]
    public OctaveRange PreferredOctaveRange { get; set; }

    [JsonPropertyName("rhythmicPriority")]
    public double? RhythmicPriority { get; set; }

    /// <summary>
    /// Bound to JSON key "ruleWeights", not "weights".
    /// </summary>
    [JsonPropertyName("ruleWeights")]
    public RuleWeights Weights { get; set; }

    [JsonPropertyName("targetNoteCount")]
    public double? TargetNoteCount { get; set; }
}
