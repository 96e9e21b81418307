/*
 * Plain data classes whose properties map to camel-case JSON keys through System.Text.Json
 * attributes and hold no logic or validation. Groove, Pattern and Section are the top-level
 * entries, each with optional tags, a creator and an integer version. Pattern nests Feel (which
 * holds a DynamicShapeModel), Pedal, Scope and an Event array, while Section holds an array of
 * StrumStep. Non-nullable properties have initializers, so a key missing from the JSON keeps that
 * initial value instead of becoming null.
 */
using System.Text.Json.Serialization;
using Catalog.Sync;
using la;

namespace App.ArticulationMapping;

/// <summary>
/// Id and Name start from Defaults.NewId(), so a Groove built in code or read from JSON without
/// those keys still has non-null strings.
/// </summary>
internal sealed class Groove
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Defaults.NewId();

    [JsonPropertyName("name")]
    public string Name { get; set; } = Defaults.NewId();

    [JsonPropertyName("subfamily")]
    public string? Subfamily { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Rhythm starts as an empty array, so a missing key gives zero entries rather than null, while
    /// the other arrays here stay null when absent.
    /// </summary>
    [JsonPropertyName("rhythm")]
    public double[] Rhythm { get; set; } = Array.Empty<double>();

    [JsonPropertyName("velocities")]
    public double[]? Velocities { get; set; }

    [JsonPropertyName("dynamicCurve")]
    public string? DynamicCurve { get; set; }

    [JsonPropertyName("dynamicStart")]
    public string? DynamicStart { get; set; }

    [JsonPropertyName("dynamicEnd")]
    public string? DynamicEnd { get; set; }

    [JsonPropertyName("toneMode")]
    public string? ToneMode { get; set; }

    [JsonPropertyName("degrees")]
    public int[]? Degrees { get; set; }

    [JsonPropertyName("bowing")]
    public string[]? Bowing { get; set; }

    [JsonPropertyName("sectionAffinity")]
    public string[]? SectionAffinity { get; set; }

    [JsonPropertyName("genres")]
    public Genre[]? Genres { get; set; }

    [JsonPropertyName("tags")]
    public string[]? Tags { get; set; }

    [JsonPropertyName("createdBy")]
    public CreatorModel? CreatedBy { get; set; }

    /// <summary>
    /// A missing version key leaves the int default of 0.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; }
}

internal sealed class Pattern
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Defaults.NewId();

    [JsonPropertyName("name")]
    public string Name { get; set; } = Defaults.NewId();

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("events")]
    public Event[]? Events { get; set; }

    [JsonPropertyName("feel")]
    public Feel? Feel { get; set; }

    [JsonPropertyName("pedal")]
    public Pedal? Pedal { get; set; }

    [JsonPropertyName("timingMode")]
    public string? TimingMode { get; set; }

    // scope: idealBeats, maxBeats, minBeats, maxNotes, minNotes, idealNotes.
    [JsonPropertyName("scope")]
    public Scope? Scope { get; set; }

    [JsonPropertyName("tags")]
    public string[]? Tags { get; set; }

    [JsonPropertyName("createdBy")]
    public CreatorModel? CreatedBy { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}

/// <summary>
/// All three fields are nullable with no initializer, so each stays null unless its key is present.
/// </summary>
internal sealed class CurveSpan
{
    [JsonPropertyName("curve")]
    public string? Curve { get; set; }

    [JsonPropertyName("end")]
    public string? End { get; set; }

    [JsonPropertyName("start")]
    public string? Start { get; set; }
}

/// <summary>
/// Only the ideal values are nullable. The min and max bounds are plain numbers, so a missing key
/// reads as 0 and cannot be told apart from an explicit 0.
/// </summary>
internal sealed class Scope
{
    [JsonPropertyName("idealBeats")]
    public double? IdealBeats { get; set; }

    [JsonPropertyName("idealNotes")]
    public int? IdealNotes { get; set; }

    [JsonPropertyName("maxBeats")]
    public double MaxBeats { get; set; }

    [JsonPropertyName("maxNotes")]
    public int MaxNotes { get; set; }

    [JsonPropertyName("minBeats")]
    public double MinBeats { get; set; }

    [JsonPropertyName("minNotes")]
    public int MinNotes { get; set; }
}

internal sealed class Feel
{
    [JsonPropertyName("articulation")]
    public string? Articulation { get; set; }

    [JsonPropertyName("attackCharacter")]
    public string? AttackCharacter { get; set; }

    [JsonPropertyName("dynamic")]
    public string? Dynamic { get; set; }

    [JsonPropertyName("dynamicShape")]
    public DynamicShapeModel? DynamicShape { get; set; }
}

internal sealed class DynamicShapeModel
{
    [JsonPropertyName("curve")]
    public string? Curve { get; set; }

    /// <summary>
    /// From and To never start as null because they take their initial values from
    /// Defaults.NewId(), while Curve may be null.
    /// </summary>
    [JsonPropertyName("from")]
    public string From { get; set; } = Defaults.NewId();

    [JsonPropertyName("to")]
    public string To { get; set; } = Defaults.NewId();
}

/// <summary>
/// Nullable flags keep three states: null when the key is absent, otherwise true or false. The same
/// type is used at pattern level and on each Event.
/// </summary>
internal sealed class Pedal
{
    [JsonPropertyName("soft")]
    public bool? Soft { get; set; }

    [JsonPropertyName("sustain")]
    public bool? Sustain { get; set; }
}

internal sealed class Event
{
    [JsonPropertyName("accent")]
    public string? Accent { get; set; }

    /// <summary>
    /// Duration is nullable, but Offset is a plain double, so an event without an offset key sits
    /// at 0.
    /// </summary>
    [JsonPropertyName("duration")]
    public double? Duration { get; set; }

    [JsonPropertyName("offset")]
    public double Offset { get; set; }

    [JsonPropertyName("pedal")]
    public Pedal? Pedal { get; set; }

    /// <summary>
    /// Type starts from Defaults.NewId(), like the ids elsewhere, so it is non-null even when the
    /// key is missing.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = Defaults.NewId();
}

internal sealed class Section
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Defaults.NewId();

    [JsonPropertyName("name")]
    public string Name { get; set; } = Defaults.NewId();

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("timeSignature")]
    public string? TimeSignature { get; set; }

    /// <summary>
    /// StepsPerBar reads as 0 when absent. Steps starts empty, and nothing here checks its length
    /// against StepsPerBar.
    /// </summary>
    [JsonPropertyName("stepsPerBar")]
    public int StepsPerBar { get; set; }

    [JsonPropertyName("steps")]
    public StrumStep[] Steps { get; set; } = Array.Empty<StrumStep>();

    [JsonPropertyName("sectionAffinity")]
    public string[]? SectionAffinity { get; set; }

    [JsonPropertyName("genres")]
    public Genre[]? Genres { get; set; }

    [JsonPropertyName("tags")]
    public string[]? Tags { get; set; }

    [JsonPropertyName("createdBy")]
    public CreatorModel? CreatedBy { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}

internal sealed class StrumStep
{
    /// <summary>
    /// Direction starts from Defaults.Direction(), while StringMask, StrumSpeed and Velocity fall
    /// back to 0 when their keys are absent.
    /// </summary>
    [JsonPropertyName("direction")]
    public string Direction { get; set; } = Defaults.Direction();

    [JsonPropertyName("stringMask")]
    public int StringMask { get; set; }

    [JsonPropertyName("strumSpeed")]
    public double StrumSpeed { get; set; }

    [JsonPropertyName("sustain")]
    public string? Sustain { get; set; }

    [JsonPropertyName("technique")]
    public string? Technique { get; set; }

    [JsonPropertyName("velocity")]
    public double Velocity { get; set; }
}
