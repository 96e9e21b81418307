/*
 * Builds PhraseContour instances either from named presets or from a list of tension values. Each
 * preset is a fixed table of breakpoints over time 0 to 1 with heights between 0.2 and 1.0. An
 * unrecognised preset value throws. FromTensionCurve spreads the given values evenly across time 0
 * to 1, clamps each one to 0 to 1, and hands the points to the contour constructor, which sorts
 * them by time.
 */
using System;
using System.Collections.Generic;

namespace Tortarix.Generative.Contour;

public static class ContourPresets
{
    public static PhraseContour Create(ContourPreset preset)
    {
        return preset switch
        {
            ContourPreset.Arch => new PhraseContour(
            [
                new ContourPoint(0.0f, 0.3f),
                new ContourPoint(0.25f, 0.7f),
                new ContourPoint(0.5f, 1.0f),
                new ContourPoint(0.75f, 0.7f),
                new ContourPoint(1.0f, 0.3f),
            ]),
            ContourPreset.Rising => new PhraseContour(
            [
                new ContourPoint(0.0f, 0.2f),
                new ContourPoint(0.33f, 0.4f),
                new ContourPoint(0.66f, 0.7f),
                new ContourPoint(1.0f, 0.95f),
            ]),
            ContourPreset.Falling => new PhraseContour(
            [
                new ContourPoint(0.0f, 0.95f),
                new ContourPoint(0.33f, 0.7f),
                new ContourPoint(0.66f, 0.4f),
                new ContourPoint(1.0f, 0.2f),
            ]),
            ContourPreset.Wave => new PhraseContour(
            [
                new ContourPoint(0.0f, 0.5f),
                new ContourPoint(0.2f, 0.85f),
                new ContourPoint(0.4f, 0.3f),
                new ContourPoint(0.6f, 0.8f),
                new ContourPoint(0.8f, 0.35f),
                new ContourPoint(1.0f, 0.5f),
            ]),
            ContourPreset.LatePeak => new PhraseContour(
            [
                new ContourPoint(0.0f, 0.3f),
                new ContourPoint(0.5f, 0.35f),
                new ContourPoint(0.75f, 0.6f),
                new ContourPoint(0.9f, 0.95f),
                new ContourPoint(1.0f, 0.7f),
            ]),
            ContourPreset.Plateau => new PhraseContour(
            [
                new ContourPoint(0.0f, 0.3f),
                new ContourPoint(0.2f, 0.8f),
                new ContourPoint(0.5f, 0.85f),
                new ContourPoint(0.8f, 0.8f),
                new ContourPoint(1.0f, 0.3f),
            ]),
            _ => throw new ArgumentOutOfRangeException(nameof(preset)),
        };
    }

    public static PhraseContour FromTensionCurve(IReadOnlyList<float> tensionValues)
    {
        // An empty list falls back to the Arch preset instead of an empty contour. SampleAt would
        // return a flat 0.5 for an empty contour.
        if (tensionValues.Count == 0)
        {
            return Create(ContourPreset.Arch);
        }

        var points = new ContourPoint[tensionValues.Count];
        for (var i = 0; i < tensionValues.Count; i++)
        {
            // A single value sits at the midpoint. Otherwise times are i/(n-1), so three values
            // land at 0, 0.5 and 1.
            var time = tensionValues.Count == 1 ? 0.5f : i / (float)(tensionValues.Count - 1);
            points[i] = new ContourPoint(time, Math.Clamp(tensionValues[i], 0.0f, 1.0f));
        }

        return new PhraseContour(points);
    }
}
