using System.Text.Json.Serialization;

namespace GenreFileSchema;

// The five profile kinds a genre file names under "profiles", as the catalog's profile bundles
// hold them; only the members a GenreProfile takes are read.

internal sealed class HarmonyProfile
{
    [JsonPropertyName("chordToNoteRatio")]
    public double? ChordToNoteRatio { get; set; }

    [JsonPropertyName("majorChordTransitions")]
    public VoiceTransitionTable MajorChordTransitions { get; set; }

    [JsonPropertyName("minorChordTransitions")]
    public VoiceTransitionTable MinorChordTransitions { get; set; }

    [JsonPropertyName("preferredChordQualities")]
    public string[] PreferredChordQualities { get; set; }

    [JsonPropertyName("preferredScales")]
    public string[] PreferredScales { get; set; }
}

internal sealed class MelodyPresetProfile
{
    [JsonPropertyName("melody")]
    public MelodyProfile Melody { get; set; }

    [JsonPropertyName("phraseTensionCurve")]
    public double[] PhraseTensionCurve { get; set; }

    [JsonPropertyName("typicalPhraseLengthBars")]
    public int? TypicalPhraseLengthBars { get; set; }
}

internal sealed class RhythmProfile
{
    [JsonPropertyName("grooveTemplates")]
    public GrooveTemplateDefinition[] GrooveTemplates { get; set; }

    [JsonPropertyName("rhythmWeights")]
    public double[] RhythmWeights { get; set; }
}

internal sealed class GrooveTemplateDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("steps")]
    public double[] Steps { get; set; }
}

internal sealed class BassPresetProfile
{
    [JsonPropertyName("groovePriority")]
    public double? GroovePriority { get; set; }

    [JsonPropertyName("maxChordTones")]
    public int? MaxChordTones { get; set; }

    [JsonPropertyName("octaveJumpProbability")]
    public double? OctaveJumpProbability { get; set; }

    [JsonPropertyName("preferredOctaveRange")]
    public OctaveRange PreferredOctaveRange { get; set; }

    [JsonPropertyName("rootLockStrength")]
    public double? RootLockStrength { get; set; }
}

internal sealed class ChordPresetProfile
{
    [JsonPropertyName("extensionProbability")]
    public double? ExtensionProbability { get; set; }

    [JsonPropertyName("preferredOctaveRange")]
    public OctaveRange PreferredOctaveRange { get; set; }

    [JsonPropertyName("voicingFloorOctave")]
    public int? VoicingFloorOctave { get; set; }
}
