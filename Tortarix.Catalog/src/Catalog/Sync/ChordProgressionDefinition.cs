/*
 * Defines three JSON-bound shapes used by harmony presets: transition tables split into good and
 * neutral groups, voice-leading rules, and a Markov table keyed by string. They carry no logic;
 * System.Text.Json fills them through the public setters, and each member maps to the key named in
 * its attribute.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Catalog.Sync;

internal sealed class ChordTransitions
{
    /// <summary>
    /// Each string key maps to an int array; an absent key leaves the whole dictionary null rather
    /// than empty, and indexing a missing entry throws KeyNotFoundException.
    /// </summary>
    private Dictionary<string, int[]> _goodTransitions;

    private Dictionary<string, int[]> _neutralTransitions;

    [JsonPropertyName("goodTransitions")]
    public Dictionary<string, int[]> GoodTransitions
    {
        get { return _goodTransitions; }
        set { _goodTransitions = value; }
    }

    [JsonPropertyName("neutralTransitions")]
    public Dictionary<string, int[]> NeutralTransitions
    {
        get { return _neutralTransitions; }
        set { _neutralTransitions = value; }
    }
}

internal sealed class VoiceLeadingRules
{
    private bool? _innerVoiceIndependence;

    /// <summary>
    /// Free text read from the "note" key; nothing in this class interprets it.
    /// </summary>
    private string _note;

    /// <summary>
    /// The three bool? and double? members stay null when absent, which keeps "not set" distinct
    /// from false or 0.
    /// </summary>
    private double? _parallelMotionTolerance;

    private bool? _preferCommonTones;

    private string _preferredBassMotion;

    private string _preferredSopranoMotion;

    [JsonPropertyName("innerVoiceIndependence")]
    public bool? InnerVoiceIndependence
    {
        get { return _innerVoiceIndependence; }
        set { _innerVoiceIndependence = value; }
    }

    [JsonPropertyName("note")]
    public string Note
    {
        get { return _note; }
        set { _note = value; }
    }

    [JsonPropertyName("parallelMotionTolerance")]
    public double? ParallelMotionTolerance
    {
        get { return _parallelMotionTolerance; }
        set { _parallelMotionTolerance = value; }
    }

    [JsonPropertyName("preferCommonTones")]
    public bool? PreferCommonTones
    {
        get { return _preferCommonTones; }
        set { _preferCommonTones = value; }
    }

    [JsonPropertyName("preferredBassMotion")]
    public string PreferredBassMotion
    {
        get { return _preferredBassMotion; }
        set { _preferredBassMotion = value; }
    }

    [JsonPropertyName("preferredSopranoMotion")]
    public string PreferredSopranoMotion
    {
        get { return _preferredSopranoMotion; }
        set { _preferredSopranoMotion = value; }
    }
}

internal sealed class MarkovTable
{
    /// <summary>
    /// Two-level lookup from string to string to int; for example the JSON {"matrix":{"A":{"B":3}}}
    /// yields Matrix["A"]["B"] == 3, and a missing outer or inner key throws with the indexer.
    /// </summary>
    private Dictionary<string, Dictionary<string, int>> _matrix;

    private string _style;

    [JsonPropertyName("matrix")]
    public Dictionary<string, Dictionary<string, int>> Matrix
    {
        get { return _matrix; }
        set { _matrix = value; }
    }

    [JsonPropertyName("style")]
    public string Style
    {
        get { return _style; }
        set { _style = value; }
    }
}
