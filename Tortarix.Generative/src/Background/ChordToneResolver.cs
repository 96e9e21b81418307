using System.Collections.Immutable;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Background;

/// <summary>
/// Resolves a <see cref="ChordToneRole"/> to the pitch class a given chord supplies.
/// Roles beyond the chord's own toneset fall back to the scale's neighbouring degree,
/// which keeps an extended tone diatonic instead of introducing a colour the harmony
/// never asked for.
/// </summary>
public static class ChordToneResolver
{
    /// <summary>Roles in the order they are dropped when a band is over-stuffed.</summary>
    public static readonly ImmutableArray<ChordToneRole> TrimOrder = ImmutableArray.Create(
        ChordToneRole.Thirteenth, ChordToneRole.Ninth, ChordToneRole.Seventh, ChordToneRole.Fifth);

    /// <summary>
    /// Root, third and fifth index the chord's pitch classes directly, so a chord is assumed to
    /// supply at least three.
    /// </summary>
    public static PitchClass Resolve(ChordToneRole role, Chord chord, Scale scale)
    {
        ImmutableArray<PitchClass> pcs = chord.PitchClasses();
        return role switch
        {
            ChordToneRole.Root => pcs[0],
            ChordToneRole.Third => pcs[1],
            ChordToneRole.Fifth => pcs[2],
            ChordToneRole.Seventh => pcs.Length >= 4 ? pcs[3] : DiatonicAbove(chord.Root, scale, scaleSteps: 6, chromaticSemitones: 10),
            ChordToneRole.Ninth => pcs.Length >= 5 ? pcs[4] : DiatonicAbove(chord.Root, scale, scaleSteps: 1, chromaticSemitones: 2),
            ChordToneRole.Thirteenth => DiatonicAbove(chord.Root, scale, scaleSteps: 5, chromaticSemitones: 9),
            _ => pcs[0],
        };
    }

    /// <summary>The degree <paramref name="scaleSteps"/> above <paramref name="root"/> in the scale, falling back to a chromatic lift.</summary>
    private static PitchClass DiatonicAbove(PitchClass root, Scale scale, int scaleSteps, int chromaticSemitones)
    {
        // A root outside the scale has no degree, so the fixed chromatic interval is used instead.
        int? degree = ScaleDegreeOf(root, scale);
        return degree is { } d
            ? scale.GetDegree(d + scaleSteps)
            : (PitchClass)(((int)root + chromaticSemitones) % 12);
    }

    private static int? ScaleDegreeOf(PitchClass pitch, Scale scale)
    {
        // Degrees are searched from 1, so the first matching degree wins if a scale repeats a
        // pitch class.
        for (int degree = 1; degree <= scale.DegreeCount; degree++)
        {
            if (scale.GetDegree(degree) == pitch)
            {
                return degree;
            }
        }

        return null;
    }
}
