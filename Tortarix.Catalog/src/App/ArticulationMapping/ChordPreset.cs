/*
 * Holds the chord-specific settings of a preset as System.Text.Json binds them, with each property
 * tied to one JSON key by its attribute and the shared identity fields inherited from PresetBase.
 * The nullable numbers stay null when their key is absent, so a reader can tell a missing setting
 * from an explicit zero.
 */
using System.Text.Json.Serialization;
using Catalog.Sync;

namespace App.ArticulationMapping;

internal sealed class ChordPreset : PresetBase
{
    private double? _chordChangeIntervalBars;

    private double? _extensionProbability;

    private int? _maxChordsPerLoop;

    /// <summary>
    /// Stays null when the JSON has no preferredOctaveRange key, so readers must check it before
    /// touching Low or High.
    /// </summary>
    private OctaveRange _preferredOctaveRange;

    private string _style;

    private int? _voicingFloorOctave;

    [JsonPropertyName("chordChangeIntervalBars")]
    public double? ChordChangeIntervalBars
    {
        get { return _chordChangeIntervalBars; }
        set { _chordChangeIntervalBars = value; }
    }

    [JsonPropertyName("extensionProbability")]
    public double? ExtensionProbability
    {
        get { return _extensionProbability; }
        set { _extensionProbability = value; }
    }

    [JsonPropertyName("maxChordsPerLoop")]
    public int? MaxChordsPerLoop
    {
        get { return _maxChordsPerLoop; }
        set { _maxChordsPerLoop = value; }
    }

    [JsonPropertyName("preferredOctaveRange")]
    public OctaveRange PreferredOctaveRange
    {
        get { return _preferredOctaveRange; }
        set { _preferredOctaveRange = value; }
    }

    [JsonPropertyName("style")]
    public string Style
    {
        get { return _style; }
        set { _style = value; }
    }

    [JsonPropertyName("voicingFloorOctave")]
    public int? VoicingFloorOctave
    {
        get { return _voicingFloorOctave; }
        set { _voicingFloorOctave = value; }
    }
}
