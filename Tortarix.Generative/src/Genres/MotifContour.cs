using System.Collections.Immutable;
using Tortarix.Generative.Motif;

namespace Tortarix.Generative.Genres;

/// <summary>
/// Derives a motif from its own offsets against a StyleProfile.MotifContour preset,
/// and classifies a contour string into its bias equivalent.
/// </summary>
public static class MotifContour
{
    /// <summary>
    /// Reshapes the seed's offsets into the named contour. Identity (returns
    /// <paramref name="seed"/>) for "ascending" and for an unrecognized contour,
    /// so it never fabricates a contour the named preset doesn't define.
    /// </summary>
    public static PitchMotif Reshape(PitchMotif seed, string contour)
    {
        if (seed.Count == 0 || contour is null)
        {
            return seed;
        }

        ImmutableArray<int> offsets = seed.Offsets;
        // Invariant lower-casing keeps matching case-insensitive and independent of the current
        // culture.
        switch (contour.ToLowerInvariant())
        {
            case "ascending":
                return seed;
            case "descending":
                // MoveToImmutable requires the count to equal the capacity, so each builder is
                // sized to exactly the seed's length.
                ImmutableArray<int>.Builder descending = ImmutableArray.CreateBuilder<int>(offsets.Length);
                foreach (int offset in offsets)
                    descending.Add(-offset);
                return new PitchMotif(descending.MoveToImmutable());
            case "arch":
                // Math.Max(1, center) avoids dividing by zero for one offset and gives tapers of
                // 0.5 for two. Taking Abs makes every arch offset non-negative. With Math.Round's
                // banker's rounding, [2, -4, 6, 3, 5] becomes [0, 2, 6, 2, 0].
                double center = (offsets.Length - 1) / 2.0;
                ImmutableArray<int>.Builder arch = ImmutableArray.CreateBuilder<int>(offsets.Length);
                for (int i = 0; i < offsets.Length; i++)
                {
                    double distanceFromCenter = Math.Abs(i - center);
                    double taper = 1.0 - (distanceFromCenter / Math.Max(1, center));
                    arch.Add((int)Math.Round(Math.Abs(offsets[i]) * taper));
                }
                return new PitchMotif(arch.MoveToImmutable());
            case "wave":
                ImmutableArray<int>.Builder wave = ImmutableArray.CreateBuilder<int>(offsets.Length);
                for (int i = 0; i < offsets.Length; i++)
                {
                    // Even positions keep their sign and odd positions are negated.
                    wave.Add(i % 2 == 0 ? offsets[i] : -offsets[i]);
                }
                return new PitchMotif(wave.MoveToImmutable());
            case "flat":
                ImmutableArray<int>.Builder flat = ImmutableArray.CreateBuilder<int>(offsets.Length);
                foreach (int offset in offsets)
                    flat.Add(offset / 2);
                return new PitchMotif(flat.MoveToImmutable());
            default:
                return seed;
        }
    }

    /// <summary>
    /// Classifies a StyleProfile.MotifContour preset string into its bias enum
    /// equivalent; anything unrecognized (or null) is Symmetric.
    /// </summary>
    public static MotifContourBias ToBias(string? contour) => contour?.ToLowerInvariant() switch
    {
        "ascending" => MotifContourBias.Ascending,
        "descending" => MotifContourBias.Descending,
        "arch" => MotifContourBias.Arch,
        "wave" => MotifContourBias.Wave,
        "flat" => MotifContourBias.Flat,
        _ => MotifContourBias.Symmetric,
    };
}
