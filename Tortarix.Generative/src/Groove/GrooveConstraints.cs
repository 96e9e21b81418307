using Tortarix.Generative.Genres;
using Tortarix.Sequencer.Drums;

namespace Tortarix.Generative.Groove;

/// <summary>
/// Pins a generated drum pattern to the genre's metric backbone. Elegant chaos must have a lattice to
/// play against, so before the humanising passes run we impose constraints: the kick anchors downbeat 1,
/// the genre's backbone is locked in (four-on-the-floor kicks, or a backbone/break/half-time snare), and
/// the closed-hat (or ride) density is thinned against the kick so a busy kick leaves room on the weak steps.
/// </summary>
public static class GrooveConstraints
{
    private static readonly int[] BeatSteps = [0, 4, 8, 12];

    /// <summary>
    /// Order matters: the downbeat kick is set first, the backbone next, and the hat thinning last,
    /// so the thinning counts every kick the earlier steps added.
    /// </summary>
    public static void Apply(DrumPattern pattern, GrooveBackbone backbone, Random random)
    {
        int kick = IndexOf(pattern, DrumVoiceRole.Kick);
        int snare = IndexOf(pattern, DrumVoiceRole.Snare);

        // Downbeat 1 always carries the kick when the kit has one.
        if (kick >= 0)
        {
            // Step 0 is set even under backbones that leave the kick alone, so every pattern with
            // a kick voice starts on the one.
            pattern.Steps[kick, 0] = true;
        }

        // A role of -1 means the kit lacks that voice; each backbone case skips its writes rather
        // than index out of range.
        ApplyBackbone(pattern, backbone, kick, snare);
        InverseHatDensity(pattern, kick, random);
    }

    private static void ApplyBackbone(DrumPattern pattern, GrooveBackbone backbone, int kick, int snare)
    {
        switch (backbone)
        {
            case GrooveBackbone.FourOnFloor:
                if (kick >= 0)
                {
                    foreach (int step in BeatSteps)
                    {
                        pattern.Steps[kick, step] = true;
                    }
                }

                break;

            // Backbeat forces snare on steps 4 and 12 and clears 0 and 8, so the snare never
            // doubles the beats the kick owns.
            case GrooveBackbone.Backbeat:
                if (snare >= 0)
                {
                    pattern.Steps[snare, 4] = true;
                    pattern.Steps[snare, 12] = true;
                    pattern.Steps[snare, 0] = false;
                    pattern.Steps[snare, 8] = false;
                }

                break;

            // Breakbeat pins only the snare on step 4 and clears step 0; the other beats stay as
            // generated.
            case GrooveBackbone.Breakbeat:
                if (snare >= 0)
                {
                    pattern.Steps[snare, 4] = true;
                    pattern.Steps[snare, 0] = false;
                }

                break;

            // Halftime moves the snare to step 8 alone, clearing the usual backbeat steps 4 and
            // 12.
            case GrooveBackbone.Halftime:
                if (snare >= 0)
                {
                    pattern.Steps[snare, 8] = true;
                    pattern.Steps[snare, 4] = false;
                    pattern.Steps[snare, 12] = false;
                }

                break;
        }
    }

    /// <summary>Thin the closed hat (or ride) against the kick so a busy kick leaves the weak steps open.</summary>
    private static void InverseHatDensity(DrumPattern pattern, int kick, Random random)
    {
        if (kick < 0)
        {
            return;
        }
        // Ride stands in only when no closed hat exists.
        int hat = IndexOf(pattern, DrumVoiceRole.HiHatClosed);
        if (hat < 0)
        {
            hat = IndexOf(pattern, DrumVoiceRole.Ride);
        }
        if (hat < 0)
        {
            return;
        }

        int kickHits = 0;
        for (int step = 0; step < pattern.StepCount; step++)
        {
            if (pattern.Steps[kick, step])
            {
                kickHits++;
            }
        }

        // The more the kick fires, the more the hat thins.
        float thinning = Math.Clamp((kickHits - 6) / 10f, 0f, 0.5f);
        if (thinning <= 0f)
        {
            return;
        }

        // Only the first bar is thinned; steps past 16 are left untouched.
        for (int step = 0; step < pattern.StepCount && step < 16; step++)
        {
            // Steps with metric weight 0.8 or more keep their hat, so only weak subdivisions open
            // up.
            if (!pattern.Steps[hat, step] || MetricWeights.At(step) >= 0.8f)
            {
                continue;
            }

            if (random.NextDouble() < thinning)
            {
                pattern.Steps[hat, step] = false;
            }
        }
    }

    /// <summary>
    /// Returns the first voice with the role, or -1 when the kit has none.
    /// </summary>
    private static int IndexOf(DrumPattern pattern, DrumVoiceRole role)
    {
        for (int i = 0; i < pattern.Voices.Length; i++)
        {
            if (pattern.Voices[i].Role == role)
            {
                return i;
            }
        }

        return -1;
    }
}
