namespace Tortarix.Generative.Genres;

using Tortarix.Genre;
using Tortarix.Genre.Model;
using Tortarix.Generative.Motif;
using System.Collections.Immutable;

/// <summary>
/// Bridges a genre's technical profile to the parameters the motif
/// generator listens to.
///
/// Everything here is a pure transform over already-resolved values, so
/// results reproduce under a fixed seed.
/// </summary>
public static class GenreProfileMotifExtensions
{
    /// <summary>
    /// Blends the genre's generation hints into a base set of motif options.
    /// Only facets the profile actually sets take effect; the rest come
    /// from the caller's options.
    /// </summary>
    public static MotifGeneratorOptions ToMotifGeneratorOptions(
        this GenreProfile profile,
        MotifGeneratorOptions baseOptions)
    {
        var weights = baseOptions.TransformationWeights;
        var perturbationProbability = baseOptions.PerturbationProbability;
        var temperature = baseOptions.Temperature;

        if (profile.PhraseRepetition is { } repetition)
        {
            var repetitionValue = Math.Clamp(repetition, 0f, 1f);

            // Trade literal transposition against structural variation:
            // low repetition reads as through-composed, high as loop music.
            var shared = weights[0] + weights[2];
            // The two outer weights are pooled and split by repetition, so their sum and the
            // middle weight stay the same. Example: [0.4, 0.2, 0.4] at repetition 0.75 gives
            // shared 0.8 and [0.6, 0.2, 0.2].
            weights = [shared * repetitionValue, weights[1], shared * (1f - repetitionValue)];

            // Repetition 0.5 leaves perturbation unchanged, 0 adds 0.4 and 1 removes 0.4, clamped
            // to 0..1.
            perturbationProbability = Math.Clamp(
                perturbationProbability + (0.5f - repetitionValue) * 0.8f,
                0f,
                1f);
        }

        if (profile.Humanize is { } humanize)
        {
            // Humanize adds up to 0.3 on top of the repetition-adjusted value and is clamped again
            // afterwards.
            perturbationProbability = Math.Clamp(
                perturbationProbability + (Math.Clamp(humanize, 0f, 1f) * 0.3f),
                0f,
                1f);
        }

        // A profile temperature within 0.001 of 1 counts as unset and keeps the base temperature.
        if (Math.Abs(profile.Temperature - 1f) > 0.001f)
        {
            // Example: profile temperature 2 becomes 0.3, and anything at or below 1/3 floors at
            // 0.05.
            temperature = Math.Clamp(profile.Temperature * 0.15f, 0.05f, 1f);
        }

        var noteLengthBias = profile.NoteLengthBias;
        // A note-length bias wins over explicit rhythm weights, which win over the base.
        // IsDefaultOrEmpty also covers an uninitialized array.
        var rhythmWeights = noteLengthBias is null
            ? (profile.RhythmWeights.IsDefaultOrEmpty ? baseOptions.RhythmWeights : profile.RhythmWeights)
            : noteLengthBias.ToRhythmWeights();

        // Seven semitones counts as unset. Otherwise about two semitones make one scale step, so
        // 12 becomes 6, and Math.Round sends 5 (2.5) to 2.
        var maxLeapScaleSteps = profile.MaxLeapSemitones == 7
            ? baseOptions.MaxLeapScaleSteps
            : Math.Clamp((int)Math.Round(profile.MaxLeapSemitones / 2.0), 1, 7);

        // A missing or non-positive count keeps the base value. Otherwise it rounds into 1..16.
        var targetStepsPerBar = profile.TargetNoteCount is { } noteCount and > 0f
            ? (int?)Math.Clamp((int)Math.Round(noteCount), 1, 16)
            : baseOptions.TargetStepsPerBar;

        var tensionCurve = profile.DeriveTensionCurve(baseOptions.TensionCurve);
        var seedMotif = MotifContour.Reshape(baseOptions.SeedMotif, profile.Contour);
        var contourBias = MotifContour.ToBias(profile.Contour);

        return baseOptions with
        {
            SeedMotif = seedMotif,
            TransformationWeights = weights,
            PerturbationProbability = perturbationProbability,
            Temperature = temperature,
            RhythmWeights = rhythmWeights,
            MaxLeapScaleSteps = maxLeapScaleSteps,
            TensionCurve = tensionCurve,
            TargetStepsPerBar = targetStepsPerBar,
            ContourBias = contourBias
        };
    }
}
