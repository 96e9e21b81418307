/*
 * Holds the preset velocity envelopes, each a map from step role to a multiplier, plus Flat taken
 * directly from VelocityEnvelope.
 */
using System.Collections.Immutable;

namespace Tortarix.Sequencer.Guitar.Templates;

public static class BuiltInVelocityEnvelopes
{
    public static readonly VelocityEnvelope Flat = VelocityEnvelope.Flat;

    /// <summary>
    /// Lifts both Downbeat and Backbeat above 1 and pulls the weaker roles down, with Ghost at
    /// half.
    /// </summary>
    public static readonly VelocityEnvelope BackbeatAccent = new(
        Id: "backbeat-accent", 
        RoleMultipliers: ImmutableDictionary.CreateRange(new Dictionary<StepRole, float>
        {
            [StepRole.Downbeat] = 1.12f,
            [StepRole.Backbeat] = 1.10f,
            [StepRole.Offbeat] = 0.92f,
            [StepRole.Pickup] = 0.85f,
            [StepRole.Ghost] = 0.50f,
        })
    );

    public static readonly VelocityEnvelope DownbeatHeavy = new(
        Id: "downbeat-heavy", 
        RoleMultipliers: ImmutableDictionary.CreateRange(new Dictionary<StepRole, float>
        {
            [StepRole.Downbeat] = 1.15f,
            [StepRole.Backbeat] = 0.95f,
            [StepRole.Offbeat] = 0.88f,
            [StepRole.Pickup] = 0.82f,
            [StepRole.Ghost] = 0.50f,
        })
    );

    /// <summary>
    /// Lists only Pickup and Ghost, so Downbeat, Backbeat and Offbeat have no entry in this map.
    /// </summary>
    public static readonly VelocityEnvelope GhostPickups = new(
        Id: "ghost-pickups",
        RoleMultipliers: ImmutableDictionary.CreateRange(new Dictionary<StepRole, float>
        {
            [StepRole.Pickup] = 0.55f,
            [StepRole.Ghost] = 0.45f,
        })
    );

    /// <summary>
    /// Declared last so all four envelopes are assigned before the array is built.
    /// </summary>
    public static readonly ImmutableArray<VelocityEnvelope> All = ImmutableArray.Create(
        Flat, BackbeatAccent, DownbeatHeavy, GhostPickups
    );
}
