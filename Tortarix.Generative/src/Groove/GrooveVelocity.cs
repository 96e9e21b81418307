using Tortarix.Genre.Model;
using Tortarix.Sequencer.Drums;

namespace Tortarix.Generative.Groove;

/// <summary>
/// Velocity shaping: the metric weights give the downbeat authority and weak subdivisions a lilt, the
/// genre's velocity template anchors the curve, and a small randomized spread keeps a looped groove from
/// reading as machine-identical. A dead-flat hit sounds mechanical; every step is deliberately different.
/// </summary>
public static class GrooveVelocity
{
    private const int StepsPerBar = 16;

    public static float[] Shape(IReadOnlyList<bool> steps, GroovePattern? template, float humanize, Random random)
    {
        // A template of any other length is ignored rather than read out of range.
        bool hasTemplate = template is not null && template.Steps.Length == StepsPerBar;
        float[] velocities = new float[steps.Count];
        // Steps beyond one bar keep velocity 0 even when they are on.
        for (int step = 0; step < steps.Count && step < StepsPerBar; step++)
        {
            if (!steps[step])
            {
                continue;
            }

            // Velocity runs 0.55 on the weakest step to 0.95 on weight 1, before the template and
            // the spread.
            float velocity = 0.55f + 0.4f * MetricWeights.At(step); // metric backbone floor → up to ~0.95
            if (hasTemplate)
            {
                float contour = template!.Steps[step];
                // A contour of zero or less leaves the metric velocity alone, so a template can
                // leave steps unspecified.
                if (contour > 0f)
                {
                    // The template is a soft anchor (50/50) rather than the whole story, so genres that share a
                    // contour blend while each still keeps its metric lilt and human spread.
                    velocity = 0.5f * velocity + 0.5f * (0.55f + 0.4f * contour);
                }
            }

            // Uniform spread of ±humanize; the clamp then keeps a hit audible at no less than 0.2.
            velocity += (float)(random.NextDouble() * 2.0 - 1.0) * humanize;
            velocities[step] = Math.Clamp(velocity, 0.2f, 1f);
        }

        return velocities;
    }

    /// <summary>Rewrites an already-timed pattern's per-step velocities (called after time displacement).</summary>
    public static void Apply(DrumPattern pattern, GroovePattern? template, float humanize, Random random)
    {
        // One buffer is reused across voices; each voice overwrites every step before it is
        // shaped.
        bool[] steps = new bool[pattern.StepCount];
        for (int v = 0; v < pattern.Voices.Length; v++)
        {
            for (int step = 0; step < pattern.StepCount; step++)
            {
                steps[step] = pattern.Steps[v, step];
            }

            var shaped = Shape(steps, template, humanize, random);
            for (int step = 0; step < pattern.StepCount && step < StepsPerBar; step++)
            {
                // Only sounding steps are written, so rests keep whatever velocity they held.
                if (pattern.Steps[v, step])
                {
                    pattern.Velocities[v, step] = shaped[step];
                }
            }
        }
    }
}
