/*
 * Builds a StrumPattern by walking a rhythm's steps. Each active step gets a technique from the
 * TechniqueMap, a string mask from the voicing, and a velocity shaped by the voicing rule and the
 * envelope. The instance overload first resolves the three template ids through a
 * StrumTemplateRegistry and throws if any of them is missing.
 */
using System.Collections.Immutable;

namespace Tortarix.Sequencer.Guitar.Templates;

/// <summary>
/// Combines a rhythm skeleton + voicing + technique + envelope into a materialized
/// StrumPattern that the sequencer can consume directly.
/// </summary>
public static class StrumTemplateResolver
{
    public static StrumPattern Materialize(
        StrumTemplateInstance instance,
        StrumTemplateRegistry registry)
    {
        var rhythm = registry.GetRhythm(instance.RhythmId);
        var voicing = registry.GetVoicing(instance.VoicingId);
        var envelope = registry.GetEnvelope(instance.VelocityId);
        return Materialize(rhythm, voicing, instance.Technique, envelope);
    }

    public static StrumPattern Materialize(
        RhythmSkeleton rhythm,
        VoicingProfile voicing,
        TechniqueMap technique,
        VelocityEnvelope envelope)
    {
        // Expects rhythm.Steps to hold at least StepsPerBar entries.
        var steps = new StrumStep[rhythm.StepsPerBar];
        var cycleConsumed = 0;
        for (var i = 0; i < rhythm.StepsPerBar; i++)
        {
            var sk = rhythm.Steps[i];
            // Silent steps become StrumStep.Empty and do not advance the mask cycle.
            if (sk.Direction == StrumDirection.None || sk.Role == StepRole.None)
            {
                steps[i] = StrumStep.Empty;
                continue;
            }

            var role = sk.Role;
            var articulation = technique.Resolve(role);
            var hasRole = voicing.RoleRules.TryGetValue(role, out var rule);

            // Roles with explicit rules keep their dedicated mask; other roles take
            // the next mask of the voicing's cycle, or the full mask when the
            // voicing has no cycle.
            byte mask;
            if (voicing.Cycle is { MaskCycle.Length: > 0 } cycleSpec)
            {
                // The reset happens before the mask is picked, so a resetting downbeat without a
                // rule takes the cycle's first mask.
                if (cycleSpec.ResetOnDownbeat && role == StepRole.Downbeat)
                {
                    cycleConsumed = 0;
                }

                if (hasRole)
                {
                    mask = rule!.StringMask;
                }
                else
                {
                    mask = cycleSpec.MaskCycle[cycleConsumed % cycleSpec.MaskCycle.Length];
                }

                // Every active step advances the cycle, rule steps included; e.g. with cycle [A,
                // B], a rule step followed by two plain steps yields the rule mask, then B, then
                // A.
                cycleConsumed++;
            }
            else
            {
                mask = hasRole ? rule!.StringMask : (byte)63;
            }
            var scale = hasRole ? rule!.VelocityScale : 1f;
            // e.g. step velocity 0.8 with rule scale 1.5 and envelope 1 gives 1.2, which is
            // clamped to 1.
            var velocity = Math.Clamp(sk.Velocity * scale * envelope.For(role), 0f, 1f);

            steps[i] = new StrumStep(sk.Direction, mask, velocity)
            {
                Technique = articulation,
                StrumSpeed = sk.StrumSpeed
            };
        }

        return new StrumPattern(rhythm.Name, steps) { Description = rhythm.Description };
    }
}
