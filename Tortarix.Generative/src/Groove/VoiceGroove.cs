using System.Collections.Immutable;
using Tortarix.Generative.Arrangement;
using Tortarix.Genre.Model;

namespace Tortarix.Generative.Groove;

/// <summary>
/// A single drum voice's step pattern with per-slot velocities.
/// </summary>
public sealed record VoiceGroove(ImmutableArray<bool> Steps, ImmutableArray<float> Velocities)
{
    /// <summary>
    /// Number of onset hits in <see cref="Steps"/> (i.e. steps that are <see langword="true"/>).
    /// </summary>
    public int OnsetCount
    {
        // Recounted on every read by a full pass over the steps, so a caller that needs it often
        // should hold onto the result.
        get
        {
            int count = 0;
            foreach (bool step in Steps)
            {
                if (step)
                {
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>
    /// Builds a groove by composing a <see cref="RhythmSeed"/> grid with the template's
    /// velocity contour. <paramref name="foreground"/> / <paramref name="anchor"/> /
    /// <paramref name="anchorStrength"/> are forwarded to <see cref="GrooveGrid.Sample"/>.
    /// </summary>
    public static VoiceGroove Build(
        RhythmSeed seed,
        float density,
        GroovePattern template,
        float humanize,
        Random random,
        OnsetField? foreground = null,
        OnsetField? anchor = null,
        float anchorStrength = 0f)
    {
        // The same Random is drawn by sampling first and velocity shaping second, so with a fixed
        // seed swapping these two calls changes both the pattern and the velocities.
        bool[] steps = GrooveGrid.Sample(seed, density, random, foreground, anchor, anchorStrength);
        float[] velocities = GrooveVelocity.Shape(steps, template, humanize, random);
        // Velocities are shaped from the sampled steps, so the two arrays are expected to come out
        // the same length.
        return new VoiceGroove([.. steps], [.. velocities]);
    }
}
