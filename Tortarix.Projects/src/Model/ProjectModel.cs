using System.Text.Json.Serialization;

namespace Model;

/// <summary>
/// An automation lane: a named parameter curve made of timed points.
/// </summary>
internal record AutomationLane(string Name, string ParameterId, List<AutomationPoint> Points);

/// <summary>
/// A single point on an automation lane.
/// </summary>
internal record AutomationPoint(long Tick, float Value, string? Curve = null);

/// <summary>
/// Base of the polymorphic parameter values held by an instrument.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
internal abstract record Effect
{
    /// <summary>
    /// Each subtype returns its own copy, so a cloned Instrument can change parameter values
    /// without touching the source.
    /// </summary>
    public abstract Effect Duplicate();
}

/// <summary>
/// An instrument override with optional preset and parameters.
/// </summary>
internal record Instrument(string Name, bool IsEnabled, string? PresetName = null, Dictionary<string, Effect>? Parameters = null);

/// <summary>
/// Optional effect/note/automation overrides for a track's bound sequencer part.
/// </summary>
internal record Track2(List<ProfileDefinition>? Effects = null, Dictionary<int, List<Instrument>>? NoteOverrides = null, List<AutomationLane>? AutomationLanes = null);

/// <summary>
/// The tracks of a project keyed by name.
/// </summary>
internal record Arrangement(Dictionary<string, Track2> Tracks);
