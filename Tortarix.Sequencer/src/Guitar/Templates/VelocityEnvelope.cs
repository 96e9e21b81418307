using System.Collections.Immutable;

namespace Tortarix.Sequencer.Guitar.Templates;

/// <summary>
/// Per-role velocity multipliers applied to step notes and strum velocities
/// after role assignment. Roles not present in the dictionary default to
/// 1.0 (no scaling). Pre-multiplied values are clamped at 127 inside the
/// EMIT stage when constructing <see cref="HatmanChordStrum"/>.
/// </summary>
public sealed record VelocityEnvelope(
    string Id,
    ImmutableDictionary<StepRole, float> RoleMultipliers)
{
    /// <summary>Identity envelope: every role passes velocity through unchanged.</summary>
    public static readonly VelocityEnvelope Flat = new(
        Id: "flat",
        RoleMultipliers: ImmutableDictionary<StepRole, float>.Empty);

    /// <summary>
    /// Returns the velocity multiplier for <paramref name="role"/>.
    /// Roles not present in <see cref="RoleMultipliers"/> default to 1.0.
    /// </summary>
    public float For(StepRole role)
        => RoleMultipliers.TryGetValue(role, out var m) ? m : 1f;
}
