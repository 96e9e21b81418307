/*
 * Scores a note's velocity offset by blending its position within a 1920-tick cycle with its pitch
 * relative to MIDI note 60, weighted 0.7 and 0.3.
 */
namespace Tortarix.Sequencer.Effects;

public static class MetricVelocityShaper
{
    public static float ComputeOffset(long startTick, int midiNote, float maxOffset)
    {
        var metric = MetricBias(startTick);
        var contour = ContourBias(midiNote);
        // e.g. a tick on a multiple of 1920 at MIDI note 60 gives metric 1 and contour 0, so 0.7
        // times maxOffset.
        return (metric * MetricWeight + contour * ContourWeight) * maxOffset;
    }

    private const float ContourWeight = 0.3f;
    private const float MetricWeight = 0.7f;

    internal static float ContourBias(int midiNote)
    {
        return Math.Clamp((midiNote - 60) / 67f, -0.5f, 0.5f);
    }

    internal static float MetricBias(long startTick)
    {
        // The double modulo keeps negative ticks in range; e.g. -480 maps to 1440, which scores 0.
        var beatPos = (startTick % 1920 + 1920) % 1920;

        if (beatPos % 1920 == 0)
        {
            return 1f;
        }

        if (beatPos % 960 == 0)
        {
            return 0.4f;
        }

        if (beatPos % 480 == 0)
        {
            return 0f;
        }

        if (beatPos % 240 == 0)
        {
            return -0.3f;
        }

        return -0.6f;
    }
}
