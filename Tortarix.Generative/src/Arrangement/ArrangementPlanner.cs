/*
 * Builds an ArrangementPlan from a form and a genre profile. Plan resolves the form into sections,
 * scores each section's energy from its role and the genre, and finds the climax as the
 * highest-energy section. It then blends energy with each section's distance from that climax into
 * a tension value. Tension in turn sets density, harmonic richness, register and contour. Finally,
 * EnforceContrast walks the sections in order so each differs from its predecessor in some
 * dimension, perturbing one deterministically from the seed when none differs naturally.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Tortarix.Generative.Background;
using Tortarix.Generative.Composed;
using Tortarix.Generative.Genres;
using Tortarix.Genre.Model;

namespace Tortarix.Generative.Arrangement;

public static class ArrangementPlanner
{
    public static ArrangementPlan Plan(ImmutableArray<FormSection> form, GenreProfile genre, long lengthTicks, int seed)
    {
        IReadOnlyList<FormSection> resolved = FormResolver.Resolve(form, genre, lengthTicks);
        var style = MainGenreGrooveStyle.For(genre.MainGenre);
        // The genre's swing is offset by its main-genre tendency and kept within 0..1.
        float swing = Math.Clamp(genre.SwingRatio + style.SwingTendency, 0f, 1f);

        // An empty resolved form still carries the seed and the computed swing.
        if (resolved.Count == 0)
        {
            return new ArrangementPlan { Seed = seed, SwingRatio = swing, Sections = ImmutableArray<SectionPlan>.Empty };
        }

        var energy = new float[resolved.Count];
        for (int i = 0; i < resolved.Count; i++)
        {
            energy[i] = SectionEnergy(resolved[i].Role, genre);
        }

        int climax = ArgMax(energy);
        var tension = new float[resolved.Count];
        for (int i = 0; i < resolved.Count; i++)
        {
            float arc = SongArc(i, climax, resolved.Count);
            // Energy outweighs position. For example, energy 0.6 at the climax (arc 1) gives
            // 0.65*0.6 + 0.35*1 = 0.74.
            tension[i] = Math.Clamp(0.65f * energy[i] + 0.35f * arc, 0f, 1f);
        }

        var plans = new SectionPlan[resolved.Count];
        for (int i = 0; i < resolved.Count; i++)
        {
            // With tension 0.74, density is 0.2 + 0.7*0.74 = 0.718 and richness is 0.25 +
            // 0.65*0.74 = 0.731. Register is High because tension is at least 0.65, and contour is
            // Wave because tension is below 0.78.
            plans[i] = new SectionPlan
            {
                Role = resolved[i].Role,
                Bars = resolved[i].Bars,
                Tension = tension[i],
                Density = Math.Clamp(0.2f + 0.7f * tension[i], 0f, 1f),
                HarmonicRichness = Math.Clamp(0.25f + 0.65f * tension[i], 0f, 1f),
                DirectionRegister = tension[i] >= 0.65f ? RegisterBand.High : RegisterBand.Mid,
                Contour = ContourFor(tension[i]),
                ContrastsPrevOn = ContrastDimension.None,
            };
        }

        // Contrast is applied only after every plan exists, because each section is compared with
        // the one before it.
        EnforceContrast(plans, seed);
        return new ArrangementPlan { Seed = seed, SwingRatio = swing, Sections = [.. plans] };
    }

    private static float SectionEnergy(SectionRole role, GenreProfile genre)
    {
        float baseline = RoleBaseline(role);
        // Only the first definition matching the role counts; it is averaged evenly with the role
        // baseline.
        foreach (SectionDefinition definition in genre.SongStructure.AvailableSections)
        {
            if (definition.Role == role)
            {
                return Math.Clamp(0.5f * baseline + 0.5f * definition.EnergyLevel, 0f, 1f);
            }
        }

        return baseline;
    }

    private static float RoleBaseline(SectionRole role) => role switch
    {
        SectionRole.Intro => 0.15f,
        SectionRole.Outro => 0.2f,
        SectionRole.Transition => 0.2f,
        SectionRole.PreChorus => 0.4f,
        SectionRole.Solo => 0.4f,
        SectionRole.Verse => 0.45f,
        SectionRole.Chorus => 0.6f,
        SectionRole.Groove => 0.7f,
        SectionRole.Bridge => 0.72f,
        SectionRole.Drop => 0.85f,
        _ => 0.5f,
    };

    /// <summary>
    /// Gives 1 at the climax and falls linearly to 0 at the farther end of the song. For example,
    /// with 5 sections and the climax at 2, the fractions are 0.5 and span 0.5, so index 0 gets 0
    /// and index 1 gets 0.5.
    /// </summary>
    private static float SongArc(int index, int climaxIndex, int count)
    {
        if (count <= 1)
        {
            return 1f;
        }

        float fraction = index / (float)(count - 1);
        float climaxFraction = climaxIndex / (float)(count - 1);
        float span = Math.Max(climaxFraction, 1f - climaxFraction);
        return span <= 0f ? 1f : Math.Clamp(1f - Math.Abs(fraction - climaxFraction) / span, 0f, 1f);
    }

    private static ContourShape ContourFor(float tension) => tension switch
    {
        < 0.3f => ContourShape.Plateau,
        < 0.55f => ContourShape.Arch,
        < 0.78f => ContourShape.Wave,
        _ => ContourShape.Rise,
    };

    private static void EnforceContrast(SectionPlan[] plans, int seed)
    {
        // The first section has nothing to contrast with and keeps None.
        for (int i = 1; i < plans.Length; i++)
        {
            // The previous plan is read after its own update, so a perturbation carries forward
            // into the next comparison.
            SectionPlan previous = plans[i - 1];
            SectionPlan current = plans[i];
            ContrastDimension natural = FirstDifference(previous, current);
            if (natural != ContrastDimension.None)
            {
                plans[i] = current with { ContrastsPrevOn = natural };
                continue;
            }

            // Rotates through the perturbation choices as i advances, offset by the seed, so the
            // same inputs always give the same plans.
            var dimension = (ContrastDimension)(1 + (i + seed) % 4);
            plans[i] = Perturb(current, dimension);
        }
    }

    private static ContrastDimension FirstDifference(SectionPlan a, SectionPlan b)
    {
        // Checks run in a fixed priority order (register, density, harmony, contour), and only the
        // first difference found is recorded.
        if (a.DirectionRegister != b.DirectionRegister)
        {
            return ContrastDimension.Register;
        }

        if (Bucket(a.Density) != Bucket(b.Density))
        {
            return ContrastDimension.Density;
        }

        if (Bucket(a.HarmonicRichness) != Bucket(b.HarmonicRichness))
        {
            return ContrastDimension.Harmony;
        }

        return a.Contour != b.Contour ? ContrastDimension.Texture : ContrastDimension.None;
    }

    private static SectionPlan Perturb(SectionPlan plan, ContrastDimension dimension) => dimension switch
    {
        ContrastDimension.Register => plan with
        {
            DirectionRegister = plan.DirectionRegister == RegisterBand.High ? RegisterBand.Mid : RegisterBand.High,
            ContrastsPrevOn = ContrastDimension.Register,
        },
        ContrastDimension.Density => plan with { Density = ShiftBucket(plan.Density), ContrastsPrevOn = ContrastDimension.Density },
        ContrastDimension.Harmony => plan with { HarmonicRichness = ShiftBucket(plan.HarmonicRichness), ContrastsPrevOn = ContrastDimension.Harmony },
        _ => plan with { Contour = NextContour(plan.Contour), ContrastsPrevOn = ContrastDimension.Texture },
    };

    /// <summary>
    /// Splits 0..1 into thirds; 0.718*3 = 2.15 falls in bucket 2.
    /// </summary>
    private static int Bucket(float value) => Math.Clamp((int)(value * 3f), 0, 2);

    private static float ShiftBucket(float value)
    {
        // Moves the value to the middle of bucket 2 (0.833), or to bucket 1 (0.5) if it is already
        // in the top bucket, so its bucket always changes.
        int target = Bucket(value) >= 2 ? 1 : 2;
        return (target + 0.5f) / 3f;
    }

    private static ContourShape NextContour(ContourShape contour)
    {
        ContourShape[] shapes = (ContourShape[])Enum.GetValues(typeof(ContourShape));
        // Steps to the next declared shape by underlying value, wrapping after the last.
        return shapes[((int)contour + 1) % shapes.Length];
    }

    private static int ArgMax(IReadOnlyList<float> values)
    {
        int best = 0;
        for (int i = 1; i < values.Count; i++)
        {
            // A strict comparison keeps the earliest index when energies tie.
            if (values[i] > values[best])
            {
                best = i;
            }
        }

        return best;
    }
}
