/*
 * Gathers the harmony settings of a preset as JSON-bound properties on top of PresetBase: a ratio,
 * two transition tables, a Markov table, preferred qualities and scales, and voice-leading rules.
 * Every member is nullable or a reference, so any key missing from the JSON simply leaves that
 * member null.
 */
using System.Text.Json.Serialization;
using Catalog.Sync;

namespace App.ArticulationMapping;

internal sealed class HarmonyPreset : PresetBase
{
    private double? _chordToNoteRatio;

    /// <summary>
    /// Major and minor transitions share the ChordTransitions shape, so both keys are read with the
    /// same JSON layout.
    /// </summary>
    private ChordTransitions _majorChordTransitions;

    /// <summary>
    /// The Markov table carries its own style string, kept apart from any other setting in this
    /// preset.
    /// </summary>
    private MarkovTable _markovChain;

    private ChordTransitions _minorChordTransitions;

    private string[] _preferredChordQualities;

    private string[] _preferredScales;

    private VoiceLeadingRules _voiceLeading;

    [JsonPropertyName("chordToNoteRatio")]
    public double? ChordToNoteRatio
    {
        get { return _chordToNoteRatio; }
        set { _chordToNoteRatio = value; }
    }

    [JsonPropertyName("majorChordTransitions")]
    public ChordTransitions MajorChordTransitions
    {
        get { return _majorChordTransitions; }
        set { _majorChordTransitions = value; }
    }

    [JsonPropertyName("markovChain")]
    public MarkovTable MarkovChain
    {
        get { return _markovChain; }
        set { _markovChain = value; }
    }

    [JsonPropertyName("minorChordTransitions")]
    public ChordTransitions MinorChordTransitions
    {
        get { return _minorChordTransitions; }
        set { _minorChordTransitions = value; }
    }

    [JsonPropertyName("preferredChordQualities")]
    public string[] PreferredChordQualities
    {
        get { return _preferredChordQualities; }
        set { _preferredChordQualities = value; }
    }

    [JsonPropertyName("preferredScales")]
    public string[] PreferredScales
    {
        get { return _preferredScales; }
        set { _preferredScales = value; }
    }

    [JsonPropertyName("voiceLeading")]
    public VoiceLeadingRules VoiceLeading
    {
        get { return _voiceLeading; }
        set { _voiceLeading = value; }
    }
}
