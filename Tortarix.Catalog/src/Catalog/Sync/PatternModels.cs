using System.Text.Json.Serialization;
using App.ArticulationMapping;
using la;

namespace Catalog.Sync;

// Wire forms of the catalog's pattern lists, as PatternMapper reads them.

/// <summary>A drum pattern: per-voice step velocities, with accent variations.</summary>
internal sealed class DrumPatternModel
{
    [JsonPropertyName("accents")]
    public DrumAccentModel[]? Accents { get; set; }

    [JsonPropertyName("createdBy")]
    public CreatorModel? CreatedBy { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("genres")]
    public Genre[]? Genres { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = Defaults.E();

    [JsonPropertyName("name")]
    public string Name { get; set; } = Defaults.E();

    [JsonPropertyName("sectionAffinity")]
    public string[]? SectionAffinity { get; set; }

    [JsonPropertyName("stepsPerBar")]
    public int StepsPerBar { get; set; }

    [JsonPropertyName("tags")]
    public string[]? Tags { get; set; }

    [JsonPropertyName("timeSignature")]
    public string? TimeSignature { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("voices")]
    public DrumVoiceModel[] Voices { get; set; } = [];
}

internal sealed class DrumVoiceModel
{
    [JsonPropertyName("steps")]
    public double[] Steps { get; set; } = [];

    [JsonPropertyName("voice")]
    public string Voice { get; set; } = Defaults.E();
}

internal sealed class DrumAccentModel
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = Defaults.E();

    [JsonPropertyName("playEveryNBars")]
    public int PlayEveryNBars { get; set; }

    [JsonPropertyName("voices")]
    public DrumVoiceModel[] Voices { get; set; } = [];
}

/// <summary>A bass pattern: step lengths over scale degrees.</summary>
internal sealed class Progression
{
    [JsonPropertyName("createdBy")]
    public CreatorModel? CreatedBy { get; set; }

    [JsonPropertyName("degrees")]
    public int[]? Degrees { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("genres")]
    public Genre[]? Genres { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = Defaults.E();

    [JsonPropertyName("name")]
    public string Name { get; set; } = Defaults.E();

    [JsonPropertyName("sectionAffinity")]
    public string[]? SectionAffinity { get; set; }

    [JsonPropertyName("steps")]
    public double[] Steps { get; set; } = [];

    [JsonPropertyName("stepsPerBar")]
    public int StepsPerBar { get; set; }

    [JsonPropertyName("tags")]
    public string[]? Tags { get; set; }

    [JsonPropertyName("timeSignature")]
    public string? TimeSignature { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}

/// <summary>A chord progression: 1-based scale degrees with optional qualities and lengths in beats.</summary>
internal sealed class Chord
{
    [JsonPropertyName("alterations")]
    public string[]? Alterations { get; set; }

    [JsonPropertyName("createdBy")]
    public CreatorModel? CreatedBy { get; set; }

    [JsonPropertyName("degrees")]
    public int[] Degrees { get; set; } = [];

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("durationBeats")]
    public double[]? DurationBeats { get; set; }

    [JsonPropertyName("genres")]
    public Genre[]? Genres { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = Defaults.E();

    [JsonPropertyName("name")]
    public string Name { get; set; } = Defaults.E();

    [JsonPropertyName("qualities")]
    public string[]? Qualities { get; set; }

    [JsonPropertyName("sectionAffinity")]
    public string[]? SectionAffinity { get; set; }

    [JsonPropertyName("tags")]
    public string[]? Tags { get; set; }

    [JsonPropertyName("tonality")]
    public string? Tonality { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}

/// <summary>An organ comping preset: a step grid of actions, with voicing and expression.</summary>
internal sealed class Song
{
    [JsonPropertyName("createdBy")]
    public CreatorModel? CreatedBy { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("expression")]
    public CurveSpan? Expression { get; set; }

    [JsonPropertyName("genres")]
    public Genre[]? Genres { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = Defaults.E();

    [JsonPropertyName("leslieSpeed")]
    public string? LeslieSpeed { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = Defaults.E();

    [JsonPropertyName("registration")]
    public string? Registration { get; set; }

    [JsonPropertyName("sectionAffinity")]
    public string[]? SectionAffinity { get; set; }

    [JsonPropertyName("steps")]
    public OrganStepModel[] Steps { get; set; } = [];

    [JsonPropertyName("stepsPerBar")]
    public int StepsPerBar { get; set; }

    [JsonPropertyName("tags")]
    public string[]? Tags { get; set; }

    [JsonPropertyName("timeSignature")]
    public string? TimeSignature { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("voicing")]
    public string? Voicing { get; set; }
}

internal sealed class OrganStepModel
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("velocity")]
    public double Velocity { get; set; }
}

/// <summary>An effect combo: effect slots with presets and parameters, and automation lanes.</summary>
internal sealed class Preset
{
    [JsonPropertyName("automationLanes")]
    public EffectLaneModel[]? AutomationLanes { get; set; }

    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("createdBy")]
    public CreatorModel? CreatedBy { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("effects")]
    public EffectModel[] Effects { get; set; } = [];

    [JsonPropertyName("genres")]
    public Genre[]? Genres { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = Defaults.E();

    [JsonPropertyName("instrumentHints")]
    public string[]? InstrumentHints { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = Defaults.E();

    [JsonPropertyName("tags")]
    public string[]? Tags { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}

internal sealed class EffectModel
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("parameters")]
    public Dictionary<string, double>? Parameters { get; set; }

    [JsonPropertyName("presetName")]
    public string? PresetName { get; set; }

    [JsonPropertyName("slot")]
    public string Slot { get; set; } = Defaults.E();
}

internal sealed class EffectLaneModel
{
    [JsonPropertyName("parameterName")]
    public string ParameterName { get; set; } = Defaults.E();

    [JsonPropertyName("points")]
    public EffectPointModel[] Points { get; set; } = [];

    [JsonPropertyName("shape")]
    public string? Shape { get; set; }

    [JsonPropertyName("slot")]
    public string Slot { get; set; } = Defaults.E();
}

internal sealed class EffectPointModel
{
    [JsonPropertyName("position")]
    public double Position { get; set; }

    [JsonPropertyName("value")]
    public double Value { get; set; }
}
