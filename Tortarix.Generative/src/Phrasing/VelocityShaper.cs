/*
 * Nudges a base velocity by metric position, phrase position and degree function, then clamps it
 * to 0.05 through 1.0.
 */
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Generative.Phrasing;

public static class VelocityShaper
{
    private const float MinVelocity = 0.05f;
    private const float MaxVelocity = 1.0f;

    public static float VelocityFor(
        float baseVelocity,
        long startTick,
        PhrasePosition phrasePosition,
        DegreeFunction function)
    {
        // Offsets add up: a tonic on a downbeat at phrase closure gets 0.08 - 0.05 - 0.04 = -0.01.
        float delta = 0f;
        delta += BeatStrength(startTick) switch
        {
            0 => 0.08f,
            1 => 0.03f,
            2 => -0.02f,
            _ => -0.05f
        };

        delta += phrasePosition switch
        {
            PhrasePosition.Start => 0.04f,
            PhrasePosition.Closure => -0.05f,
            _ => 0f
        };

        if (function == DegreeFunction.LeadingTone)
        {
            delta += 0.04f;
        }

        if (function == DegreeFunction.Tonic && phrasePosition == PhrasePosition.Closure)
        {
            delta -= 0.04f;
        }

        return Math.Clamp(baseVelocity + delta, MinVelocity, MaxVelocity);
    }

    /// <summary>
    /// Ranks an absolute tick as 0 on a bar line, 1 on a beat, 2 on a half-beat and 3 otherwise;
    /// the positive checks keep each modulo from dividing by zero.
    /// </summary>
    private static int BeatStrength(long tick)
    {
        long barTicks = Tortarix.Sequencer.SequencerClock.TicksPerBar;
        long beatTicks = Tortarix.Sequencer.SequencerClock.TicksPerBeat;

        if (barTicks > 0 && tick % barTicks == 0)
        {
            return 0;
        }

        if (beatTicks > 0 && tick % beatTicks == 0)
        {
            return 1;
        }

        if (beatTicks > 1 && tick % (beatTicks / 2) == 0)
        {
            return 2;
        }

        return 3;
    }
}
