/*
 * Works out each voice's step count and step length in ticks from the pattern grid and any
 * per-role lane timing in the track config. This lets lanes loop over different spans.
 */
namespace Tortarix.Sequencer.Drums;

/// <summary>
/// Resolved step grid for one drum lane (rate × length).
/// </summary>
public readonly record struct DrumLaneLayout(int StepCount, long StepTicks)
{
    /// <summary>
    /// Span is step count times step ticks. For example, 16 steps at 120 ticks gives 1920.
    /// </summary>
    public long SpanTicks => StepCount * StepTicks;

    public static DrumLaneLayout[] Resolve(DrumPattern pattern, DrumTrackConfig? config)
    {
        var result = new DrumLaneLayout[pattern.Voices.Length];
        for (var voice = 0; voice < pattern.Voices.Length; voice++)
        {
            result[voice] = For(pattern, config, voice);
        }

        return result;
    }

    public static DrumLaneLayout For(DrumPattern pattern, DrumTrackConfig? config, int voice)
    {
        if (voice < 0 || voice >= pattern.Voices.Length)
        {
            // A voice index outside the pattern falls back to the full grid, at least one step
            // long, at the default 120-tick step.
            return new DrumLaneLayout(Math.Max(1, pattern.StepCount), 120);
        }

        var timing = DrumLaneTiming.Inherit;
        // With no config, or no entry for this voice's role, the lane inherits grid length and
        // sixteenth rate.
        if (config is not null &&
            config.LaneTiming.TryGetValue(pattern.Voices[voice].Role, out var laneTiming))
        {
            timing = laneTiming;
        }

        var rawLength = timing.ResolveLength(pattern.StepCount);
        // Keeps the lane length between 1 and the grid length, so a 32-step lane on a 16-step grid
        // plays 16 steps.
        var stepCount = Math.Clamp(rawLength, 1, Math.Max(1, pattern.StepCount));
        return new DrumLaneLayout(stepCount, timing.StepTicks);
    }
}
