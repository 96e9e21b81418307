/*
 * Supplies per-instrument-family bounds for random humanization and a way to shrink or grow them.
 * ForFamily picks a fixed set of bounds by General MIDI family, with a default arm for any family
 * it does not list, and ScaleBy derives a new set by multiplying every bound by one factor. Tick
 * bounds are whole numbers and velocity bounds are fractions, and neither method changes the
 * instance it is called on.
 */
using Tortarix.Core;

namespace Tortarix.Sequencer.Effects;

/// <summary>
/// Ranges for random humanization: Max values bound per-note variation, Chord values bound the
/// spread between notes of one chord; ticks and velocity fractions on 0..1.
/// </summary>
public sealed class HumanizationSettings
{
    /// <summary>
    /// The properties are init-only, so a set is fixed once built, and any property left out of an
    /// initializer stays 0.
    /// </summary>
    public int ChordDurationSpread { get; init; }

    public int ChordTimingSpread { get; init; }

    public float ChordVelocitySpread { get; init; }

    /// <summary>
    /// Bass and the synth families set this to 0, which gives their notes no duration bound at all,
    /// while their timing and velocity bounds stay non-zero.
    /// </summary>
    public int MaxDurationTicks { get; init; }

    public int MaxTimingTicks { get; init; }

    public float MaxVelocityOffset { get; init; }

    /// <summary>
    /// Each call builds a new instance. The default arm repeats the Guitar, Organ and Strings
    /// values. SoundEffects matches Brass, Reed and Pipe except for a chord velocity spread of 0.03
    /// instead of 0.02.
    /// </summary>
    public static HumanizationSettings ForFamily(GeneralMidiFamily family)
    {
        // Bass and Synth get no duration or chord spread, so their chord notes stay locked
        // together.
        return family switch
        {
            GeneralMidiFamily.Guitar or
            GeneralMidiFamily.Organ or
            GeneralMidiFamily.Strings => new HumanizationSettings
            {
                MaxTimingTicks = 8,
                MaxDurationTicks = 4,
                MaxVelocityOffset = 0.06f,
                ChordTimingSpread = 2,
                ChordVelocitySpread = 0.02f,
                ChordDurationSpread = 2
            },
            GeneralMidiFamily.Piano or GeneralMidiFamily.ChromaticPercussion => new HumanizationSettings
            {
                MaxTimingTicks = 10,
                MaxDurationTicks = 6,
                MaxVelocityOffset = 0.08f,
                ChordTimingSpread = 3,
                ChordVelocitySpread = 0.03f,
                ChordDurationSpread = 2
            },
            GeneralMidiFamily.Ethnic or GeneralMidiFamily.Ensemble => new HumanizationSettings
            {
                MaxTimingTicks = 12,
                MaxDurationTicks = 8,
                MaxVelocityOffset = 0.05f,
                ChordTimingSpread = 4,
                ChordVelocitySpread = 0.02f,
                ChordDurationSpread = 3
            },
            GeneralMidiFamily.Brass or GeneralMidiFamily.Reed or GeneralMidiFamily.Pipe => new HumanizationSettings
            {
                MaxTimingTicks = 10,
                MaxDurationTicks = 6,
                MaxVelocityOffset = 0.07f,
                ChordTimingSpread = 3,
                ChordVelocitySpread = 0.02f,
                ChordDurationSpread = 2
            },
            GeneralMidiFamily.Drums or GeneralMidiFamily.Percussive => new HumanizationSettings
            {
                MaxTimingTicks = 4,
                MaxDurationTicks = 2,
                MaxVelocityOffset = 0.04f,
                ChordTimingSpread = 1,
                ChordVelocitySpread = 0.01f,
                ChordDurationSpread = 1
            },
            GeneralMidiFamily.Bass or GeneralMidiFamily.SynthLead or GeneralMidiFamily.SynthPad => new HumanizationSettings
            {
                MaxTimingTicks = 6,
                MaxDurationTicks = 0,
                MaxVelocityOffset = 0.1f,
                ChordTimingSpread = 0,
                ChordVelocitySpread = 0f,
                ChordDurationSpread = 0
            },
            GeneralMidiFamily.SoundEffects => new HumanizationSettings
            {
                MaxTimingTicks = 10,
                MaxDurationTicks = 6,
                MaxVelocityOffset = 0.07f,
                ChordTimingSpread = 3,
                ChordVelocitySpread = 0.03f,
                ChordDurationSpread = 2
            },
            _ => new HumanizationSettings
            {
                MaxTimingTicks = 8,
                MaxDurationTicks = 4,
                MaxVelocityOffset = 0.06f,
                ChordTimingSpread = 2,
                ChordVelocitySpread = 0.02f,
                ChordDurationSpread = 2
            }
        };
    }

    /// <summary>
    /// Tick values truncate toward zero, so a factor of 0.3 turns a spread of 2 into 0 while float
    /// values scale smoothly.
    /// </summary>
    public HumanizationSettings ScaleBy(float factor)
    {
        // Every field is scaled by the same factor and nothing is clamped. For example, Piano
        // scaled by 0.5 gives timing 5, duration 3, velocity 0.04, chord timing 1 (1.5 truncated),
        // chord velocity 0.015 and chord duration 1. A factor of 0 makes every bound 0.
        return new HumanizationSettings
        {
            MaxTimingTicks = (int)(MaxTimingTicks * factor),
            MaxDurationTicks = (int)(MaxDurationTicks * factor),
            MaxVelocityOffset = MaxVelocityOffset * factor,
            ChordTimingSpread = (int)(ChordTimingSpread * factor),
            ChordVelocitySpread = ChordVelocitySpread * factor,
            ChordDurationSpread = (int)(ChordDurationSpread * factor)
        };
    }
}
