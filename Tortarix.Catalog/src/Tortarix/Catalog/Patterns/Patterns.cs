using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tortarix.Catalog.Patterns;

/// <summary>
///     Defines a distinct character to an articulation on its own terms.
/// </summary>
/// <since>May 12, 2025</since>
public sealed record ArticulationFeel
{
    /// <summary>
    /// Defines a specific articulation, if that articulation is specific.
    /// </summary>
    public ArticulationKind? Articulation
    {
        // Each of these four stays null unless set, and a feel with none set equals any other
        // empty feel.
        get; init;
    }

    /// <summary>
    /// Gets whether the character of this note onset is strident, mild, or neutral.
    /// </summary>
    public AttackCharacter? AttackCharacter
    {
        get; init;
    }

    /// <summary>
    /// The static dynamic level (either very soft, medium, or very loud).
    /// </summary>
    public DynamicLevel? Dynamic
    {
        get; init;
    }

    /// <summary>
    /// Provides details about swells within this articulation, if swells exist.
    /// </summary>
    public DynamicShape? DynamicShape
    {
        get; init;
    }
}

/// <summary>
///     Defines the general nature of a piano pedal's articulation.
/// </summary>
/// <since>May 13, 2025</since>
public sealed record ArticulationPedal
{
    /// <summary>
    /// Gets whether the soft pedal is down for this articulation (if known).
    /// </summary>
    public bool? Soft
    {
        get; init;
    }

    /// <summary>
    /// Gets whether the sustain pedal is down for this articulation (if known).
    /// </summary>
    public bool? Sustain
    {
        // Null means unknown and is kept distinct from false, so two pedals with null and false
        // compare unequal.
        get; init;
    }
}

/// <summary>
///     Describes the volume levels, strident or not, regarding a note (per its articulation).
/// </summary>
/// <since>May 13, 2025</since>
public sealed record DynamicShape
{
    /// <summary>
    /// Gets the shape of the curve of this arc (if known).
    /// </summary>
    public DynamicCurve? Curve
    {
        get; init;
    }

    /// <summary>
    /// Gets the very loud, medium, or very soft starting point of a volume swell (if present).
    /// </summary>
    public required DynamicLevel From
    {
        // Required, as To is, so every shape has both endpoints even when Curve stays null.
        get; init;
    }

    /// <summary>
    /// Gets the very loud, medium, or very soft ending point of a volume swell (if present).
    /// </summary>
    public required DynamicLevel To
    {
        get; init;
    }
}

/// <summary>
///     Describes the events that occur to a given note per its articulation.
/// </summary>
/// <since>May 13, 2025</since>
public abstract record ArticulationEvent
{
    /// <summary>
    /// Gets a specific moment within the context of the note that has its respective articulation event.
    /// </summary>
    public double Offset
    {
        // Defaults to 0 when left out of the initializer.
        get; init;
    }

    /// <summary>
    /// Gets the type of the event, used for disambiguation in consumer layers.
    /// </summary>
    public required string Type
    {
        // Must be set in every initializer, and no nested event fills it in, so the creating code
        // chooses the string. Equality checks it alongside the runtime type, so different event
        // kinds never compare equal.
        get; init;
    }

    /// <summary>
    ///     Dampens or lets ring out all strings.
    /// </summary>
    /// <since>May 13, 2025</since>
    public sealed record DampenStrings : ArticulationEvent
    {
        /// <summary>
        /// Gets the idealized amount of time (in secs.) to let the dampening percolate through the piano.
        /// </summary>
        public double Duration
        {
            // Defaults to 0 seconds when left out of the initializer.
            get; init;
        }
    }

    /// <summary>
    ///     Drops or lifts one or more pedals.
    /// </summary>
    /// <since>May 13, 2025</since>
    public sealed record PedalChange : ArticulationEvent
    {
        /// <summary>
        /// Gets the targets for either their stopping or resuming.
        /// </summary>
        public ArticulationPedal Pedal
        {
            get; init;
        }
    }

    /// <summary>
    ///     Places an accent or sforzando upon the note.
    /// </summary>
    /// <since>May 13, 2025</since>
    public sealed record Sforzando : ArticulationEvent
    {
        /// <summary>
        /// Gets the positioning of the accent or sforzando.
        /// </summary>
        public required string Accent
        {
            // Required, like Type, so a Sforzando cannot be built without an accent string.
            get; init;
        }
    }
}
