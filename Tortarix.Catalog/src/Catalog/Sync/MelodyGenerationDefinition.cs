/*
 * Defines the JSON-bound shapes behind melody settings: the main MelodyRules object, its rule
 * weights, an octave range and a note-length bias. MelodyRules nests the other three, and
 * OctaveRange and NoteLengthBias are also reused by the rhythm and chord presets. Almost every
 * scalar is nullable, so an absent key reads as null; the exceptions are the two ints in
 * OctaveRange, which fall back to 0.
 */
using System.Text.Json.Serialization;

namespace Catalog.Sync;

/// <summary>
/// Every member is optional in the JSON; no cross-member checks run here, so values arrive exactly
/// as written.
/// </summary>
internal sealed class MelodyRules
{
    private bool? _allowChromaticNeighbors;

    private double? _callAndResponse;

    private string _contour;

    /// <summary>
    /// Two separate interval limits are kept, and nothing here enforces any order between them.
    /// </summary>
    private int? _maxGoodMelodyInterval;

    private int? _maxLeapSemitones;

    private NoteLengthBias _noteLengthBias;

    private double? _ornamentProbability;

    private OctaveRange _preferredOctaveRange;

    /// <summary>
    /// Nested weights object; null when the "ruleWeights" key is absent.
    /// </summary>
    private RuleWeights _ruleWeights;

    /// <summary>
    /// Typed as double rather than int, so a fractional count such as 7.5 is stored as given.
    /// </summary>
    private double? _targetNoteCount;

    [JsonPropertyName("allowChromaticNeighbors")]
    public bool? AllowChromaticNeighbors
    {
        get { return _allowChromaticNeighbors; }
        set { _allowChromaticNeighbors = value; }
    }

    [JsonPropertyName("callAndResponse")]
    public double? CallAndResponse
    {
        get { return _callAndResponse; }
        set { _callAndResponse = value; }
    }

    [JsonPropertyName("contour")]
    public string Contour
    {
        get { return _contour; }
        set { _contour = value; }
    }

    [JsonPropertyName("maxGoodMelodyInterval")]
    public int? MaxGoodMelodyInterval
    {
        get { return _maxGoodMelodyInterval; }
        set { _maxGoodMelodyInterval = value; }
    }

    [JsonPropertyName("maxLeapSemitones")]
    public int? MaxLeapSemitones
    {
        get { return _maxLeapSemitones; }
        set { _maxLeapSemitones = value; }
    }

    [JsonPropertyName("noteLengthBias")]
    public NoteLengthBias NoteLengthBias
    {
        get { return _noteLengthBias; }
        set { _noteLengthBias = value; }
    }

    [JsonPropertyName("ornamentProbability")]
    public double? OrnamentProbability
    {
        get { return _ornamentProbability; }
        set { _ornamentProbability = value; }
    }

    [JsonPropertyName("preferredOctaveRange")]
    public OctaveRange PreferredOctaveRange
    {
        get { return _preferredOctaveRange; }
        set { _preferredOctaveRange = value; }
    }

    [JsonPropertyName("ruleWeights")]
    public RuleWeights RuleWeights
    {
        get { return _ruleWeights; }
        set { _ruleWeights = value; }
    }

    [JsonPropertyName("targetNoteCount")]
    public double? TargetNoteCount
    {
        get { return _targetNoteCount; }
        set { _targetNoteCount = value; }
    }
}

/// <summary>
/// Six independent optional weights; nothing here makes them sum to a total or clamps them to a
/// range.
/// </summary>
internal sealed class RuleWeights
{
    private double? _chordToneEmphasis;

    private double? _leapResolution;

    private double? _rangeConstraint;

    private double? _repetitionAvoidance;

    private double? _stepwiseMotion;

    private double? _tendencyTone;

    [JsonPropertyName("chordToneEmphasis")]
    public double? ChordToneEmphasis
    {
        get { return _chordToneEmphasis; }
        set { _chordToneEmphasis = value; }
    }

    [JsonPropertyName("leapResolution")]
    public double? LeapResolution
    {
        get { return _leapResolution; }
        set { _leapResolution = value; }
    }

    [JsonPropertyName("rangeConstraint")]
    public double? RangeConstraint
    {
        get { return _rangeConstraint; }
        set { _rangeConstraint = value; }
    }

    [JsonPropertyName("repetitionAvoidance")]
    public double? RepetitionAvoidance
    {
        get { return _repetitionAvoidance; }
        set { _repetitionAvoidance = value; }
    }

    [JsonPropertyName("stepwiseMotion")]
    public double? StepwiseMotion
    {
        get { return _stepwiseMotion; }
        set { _stepwiseMotion = value; }
    }

    [JsonPropertyName("tendencyTone")]
    public double? TendencyTone
    {
        get { return _tendencyTone; }
        set { _tendencyTone = value; }
    }
}

/// <summary>
/// Low and High are plain ints, so a missing key gives 0: the JSON {"low":3} produces Low 3 and
/// High 0, and no check keeps Low at or below High.
/// </summary>
internal sealed class OctaveRange
{
    private int _high;

    private int _low;

    [JsonPropertyName("high")]
    public int High
    {
        get { return _high; }
        set { _high = value; }
    }

    [JsonPropertyName("low")]
    public int Low
    {
        get { return _low; }
        set { _low = value; }
    }
}

/// <summary>
/// Five optional weights, one per note length; they are not normalised, so
/// {"eighth":0.5,"quarter":0.5} leaves Half, Sixteenth and Whole null rather than 0.
/// </summary>
internal sealed class NoteLengthBias
{
    private double? _eighth;

    private double? _half;

    private double? _quarter;

    private double? _sixteenth;

    private double? _whole;

    [JsonPropertyName("eighth")]
    public double? Eighth
    {
        get { return _eighth; }
        set { _eighth = value; }
    }

    [JsonPropertyName("half")]
    public double? Half
    {
        get { return _half; }
        set { _half = value; }
    }

    [JsonPropertyName("quarter")]
    public double? Quarter
    {
        get { return _quarter; }
        set { _quarter = value; }
    }

    [JsonPropertyName("sixteenth")]
    public double? Sixteenth
    {
        get { return _sixteenth; }
        set { _sixteenth = value; }
    }

    [JsonPropertyName("whole")]
    public double? Whole
    {
        get { return _whole; }
        set { _whole = value; }
    }
}
