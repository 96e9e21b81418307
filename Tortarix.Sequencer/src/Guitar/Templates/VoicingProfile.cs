using System.Collections.Immutable;

namespace Tortarix.Sequencer.Guitar.Templates;

/// <summary>
/// How the chord's six strings are split across non-rest steps.
/// Each step's <see cref="VoicingRule.StringMask"/> selects which of the
/// chord strings sound at that step (bit-0 = lowest string). Steps that
/// share a strum (consecutive non-rest steps with no rest between)
/// contribute to the same <see cref="HatmanChordStrum"/>.
///
/// <see cref="HatmanChordStrum.EncodeMask"/> supports 1-, 2-, and 3-string
/// subsets — no other counts are valid on the wire.
/// </summary>
public readonly record struct VoicingRule(
    byte StringMask,
    float VelocityScale = 1f);

/// <summary>
/// Round-robin string-mask cycling for sixteenth-note strumming. Each
/// non-rest step successively pulls the next entry from
/// <see cref="MaskCycle"/>, wrapping at the end. This produces the
/// canonical open strum pattern: bar 0 plays strings (0,1,2),(3,4,5);
/// bar 1 plays (0,1),(2,3),(4,5); etc.
///
/// Steps where the cycle is empty fall back to <see cref="VoicingProfile.RoleRules"/>,
/// so a profile can opt into cycling without rewriting its rule set.
/// </summary>
public sealed record VoicingCycle(
    ImmutableArray<byte> MaskCycle,
    bool ResetOnDownbeat = false);

/// <summary>
/// Maps each step's role to a <see cref="VoicingRule"/>. Lookup order:
/// 1. If the profile has a non-empty <see cref="Cycle"/>, use it for
///    non-rest steps (round-robin string subsets at sixteenth granularity).
/// 2. Otherwise, use <see cref="RoleRules"/>.
/// 3. Fall back to sounding every string if neither resolves.
/// </summary>
public sealed record VoicingProfile(
    string Id,
    string Name,
    ImmutableDictionary<StepRole, VoicingRule> RoleRules)
{
    /// <summary>
    /// Optional text, null when omitted; it still counts toward record equality.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// When not initialised this holds the enum's zero value, so an unset category cannot be told
    /// apart from whichever member has value zero.
    /// </summary>
    public StrumCategory Category { get; init; }

    /// <summary>
    /// Null unless set in an object initializer. Being a record property, it takes part in
    /// equality, so two profiles with the same Id but different cycles compare unequal, and a
    /// with-expression carries it over unless overridden.
    /// </summary>
    public VoicingCycle? Cycle { get; init; }
}
