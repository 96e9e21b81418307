namespace Tortarix.Sequencer.Piano;

/// <summary>
/// A section's global piano expression shape: dynamic level, articulation and attack character.
/// <see cref="PianoSectionEvent"/>s refine it within the section.
/// </summary>
public sealed class PianoFeel
{
    /// <summary>
    /// Global dynamic level; null when no level is set.
    /// </summary>
    public Tortarix.DynamicLevel? Dynamic { get; init; }

    /// <summary>Reusable level-path shape reference.</summary>
    public PianoDynamicShape? DynamicShape { get; init; }

    /// <summary>Global articulation. Default Normal.</summary>
    public ArticulationKind Articulation { get; init; } = ArticulationKind.Normal;

    /// <summary>Attack voicing. Default Normal.</summary>
    public Tortarix.AttackCharacter AttackCharacter { get; init; } = Tortarix.AttackCharacter.Neutral;
}

/// <summary>
/// A reusable level-path reference: a curve from one dynamic level to another.
/// </summary>
public sealed class PianoDynamicShape
{
    /// <summary>
    /// Which dynamic-level path the shape follows between From and To. As a struct-typed init
    /// property it takes its default value when not set.
    /// </summary>
    public Tortarix.DynamicCurve Curve { get; init; }
    /// <summary>
    /// Starting level of the shape; together with To it brackets the curve.
    /// </summary>
    public Tortarix.DynamicLevel From { get; init; }
    public Tortarix.DynamicLevel To { get; init; }
}

/// <summary>
/// A span's piano pedal condition — the section's pedal, or an articulation pattern's
/// <see cref="PianoArticulationPattern.Pedal"/> overriding it while it sounds.
/// </summary>
public sealed class PianoPedal
{
    /// <summary>
    /// Each flag is an independent pedal; any combination may be down at once, and all false means
    /// no pedal is held.
    /// </summary>
    public bool Soft { get; init; }
    public bool Sostenuto { get; init; }
    public bool Sustain { get; init; }
}
