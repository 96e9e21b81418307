/*
 * Adjusts one bowed note's velocity, length and articulation from the bowing styles on the
 * transitions into and out of it. The incoming style is applied first and may switch the
 * articulation to legato, scale velocity or halve the length. The outgoing style then lengthens or
 * shortens the note, but after a staccato arrival only a legato overlap still applies.
 */
using System;

namespace Tortarix.Sequencer.BowedStrings;

internal static class BowTransitionResolver
{
    public const int LegatoOverlapTicks = 10;
    public const int DetacheGapTicks = 60;
    public const float AccentMultiplier = 1.3F;
    public const float TenutoMultiplier = 1.1F;
    public const float SforzandoMultiplier = 1.6F;

    /// <summary>
    /// backward is the style on the transition from the previous note and forward the one to the
    /// next; a null side is skipped.
    /// </summary>
    public static ResolvedNote Resolve(float velocity, long duration, Midi.Articulation baseArticulation, BowingStyle? backward, BowingStyle? forward)
    {
        Midi.Articulation articulation = baseArticulation;
        bool unsustained = false;

        if (backward.HasValue)
        {
            switch (backward.Value)
            {
                case BowingStyle.Legato:
                    articulation = Midi.Articulation.Legato;
                    break;
                case BowingStyle.Accent:
                    // Velocity scaling is clamped to 0.01..1, so 0.8 with an accent gives 1.04,
                    // kept as 1.0.
                    velocity = Math.Clamp(velocity * AccentMultiplier, 0.01F, 1.0F);
                    break;
                case BowingStyle.Staccato:
                    // Halving floors at one tick: 100 becomes 50, and the flag stops a forward
                    // detache gap from cutting it again.
                    duration = Math.Max(1L, duration / 2L);
                    unsustained = true;
                    break;
                case BowingStyle.Tenuto:
                    velocity = Math.Clamp(velocity * TenutoMultiplier, 0.01F, 1.0F);
                    break;
                case BowingStyle.Sforzando:
                    velocity = Math.Clamp(velocity * SforzandoMultiplier, 0.01F, 1.0F);
                    break;
            }
        }

        if (forward.HasValue && !unsustained)
        {
            switch (forward.Value)
            {
                case BowingStyle.Legato:
                    duration += LegatoOverlapTicks;
                    break;
                case BowingStyle.Detache:
                    // Leaves a gap before the next bow change, so 100 ticks become 40 and very
                    // short notes floor at 1.
                    duration = Math.Max(1L, duration - DetacheGapTicks);
                    break;
                case BowingStyle.Staccato:
                    break;
                case BowingStyle.Tenuto:
                    break;
                case BowingStyle.Accent:
                case BowingStyle.Sforzando:
                    duration = Math.Max(1L, duration - DetacheGapTicks);
                    break;
            }
        }
        else if (forward.HasValue && unsustained)
        {
            // A staccato-shortened note may still overlap a legato successor by the fixed overlap
            // ticks.
            if (forward.Value == BowingStyle.Legato)
            {
                duration += LegatoOverlapTicks;
            }
        }

        return new ResolvedNote(velocity, duration, articulation);
    }

    public readonly record struct ResolvedNote(float Velocity, long Duration, Midi.Articulation Articulation);
}
