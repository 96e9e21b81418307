/*
 * Holds rhythm settings of a preset as JSON-bound properties on top of PresetBase. It reuses the
 * NoteLengthBias and OctaveRange types that MelodyRules also uses, so those nested objects read
 * identically shaped JSON wherever they appear.
 */
using System.Text.Json.Serialization;
using Catalog.Sync;

namespace App.ArticulationMapping;

internal sealed class RhythmPreset : PresetBase
{
    private double? _groovePriority;

    /// <summary>
    /// Nullable, so an absent key gives null rather than 0; no bound is checked here.
    /// </summary>
    private int? _maxChordTones;

    private NoteLengthBias _noteLengthBias;

    private double? _octaveJumpProbability;

    /// <summary>
    /// A separate OctaveRange from the one inside any MelodyRules, so rhythm and melody ranges can
    /// differ.
    /// </summary>
    private OctaveRange _preferredOctaveRange;

    private double? _rootLockStrength;

    [JsonPropertyName("groovePriority")]
    public double? GroovePriority
    {
        get { return _groovePriority; }
        set { _groovePriority = value; }
    }

    [JsonPropertyName("maxChordTones")]
    public int? MaxChordTones
    {
        get { return _maxChordTones; }
        set { _maxChordTones = value; }
    }

    [JsonPropertyName("noteLengthBias")]
    public NoteLengthBias NoteLengthBias
    {
        get { return _noteLengthBias; }
        set { _noteLengthBias = value; }
    }

    [JsonPropertyName("octaveJumpProbability")]
    public double? OctaveJumpProbability
    {
        get { return _octaveJumpProbability; }
        set { _octaveJumpProbability = value; }
    }

    [JsonPropertyName("preferredOctaveRange")]
    public OctaveRange PreferredOctaveRange
    {
        get { return _preferredOctaveRange; }
        set { _preferredOctaveRange = value; }
    }

    [JsonPropertyName("rootLockStrength")]
    public double? RootLockStrength
    {
        get { return _rootLockStrength; }
        set { _rootLockStrength = value; }
    }
}
