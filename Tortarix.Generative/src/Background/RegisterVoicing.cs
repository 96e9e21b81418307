using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Generative.Composed;

namespace Tortarix.Generative.Background;

/// <summary>
/// Decides which registers may sound at all, and what,
/// how wide, and how faithfully each sounding register states.
/// </summary>
public static class RegisterVoicing
{
    /// <summary>
    /// Tension and richness pick chord-tone roles per register; crowding and usability then only
    /// trim or move them, never add a role beyond those thresholds.
    /// </summary>
    public static IReadOnlyList<BandPlan> Build(float tension, float richness, RegisterOccupancy occupancy, IReadOnlyList<RegisterBand> usable, float extensionBias = 0f)
    {
        var bands = new Dictionary<RegisterBand, List<ChordToneRole>>
        {
            [RegisterBand.Sub] = [ChordToneRole.Root],
            [RegisterBand.Low] = [ChordToneRole.Root, ChordToneRole.Fifth],
            [RegisterBand.Mid] = [ChordToneRole.Third],
            [RegisterBand.High] = [],
        };

        // Bias shifts where extensions appear; clamping keeps the 0.4 and 0.7 thresholds
        // meaningful for any bias.
        float extended = Math.Clamp(tension + extensionBias, 0f, 1f);
        if (extended >= 0.4f)
        {
            bands[RegisterBand.Mid].Add(ChordToneRole.Seventh);
        }

        if (extended >= 0.7f)
        {
            bands[RegisterBand.Mid].Add(ChordToneRole.Ninth);
            bands[RegisterBand.High].Add(ChordToneRole.Thirteenth);
            bands[RegisterBand.Sub].Add(ChordToneRole.Fifth);
        }

        // Both richness cuts stack: below 0.25 the high band is empty, mid loses one role and low
        // loses one role.
        if (richness < 0.4f)
        {
            bands[RegisterBand.High].Clear();
            TrimOne(bands[RegisterBand.Mid]);
        }

        if (richness < 0.25f)
        {
            TrimOne(bands[RegisterBand.Low]);
        }

        // A defended register gets something lighter, not nothing: taken away, there would be an address with
        // no voice anywhere, and re-voicing falls down the octave — which for a bass is pitch, a change of
        // what is being said rather than where.
        foreach (RegisterBand band in RegisterBands.All)
        {
            // Trims one role by TrimOrder, so a band with only roles outside TrimOrder keeps them.
            if (occupancy.IsCrowded(band))
            {
                TrimOne(bands[band]);
            }
        }

        // Folding runs after all trimming, so roles moved to the floor are not trimmed again.
        FoldUnreachableBands(bands, usable);

        // Output follows the order of usable, and bands left with no roles produce no plan.
        return usable.Where(b => bands[b].Count > 0).Select(b => new BandPlan(b, [.. bands[b]])).ToList();
    }

    /// <summary>
    /// The bass's region has been taken away. What was said there does not stop being said; it is said at
    /// the bottom of what remains. Losing a register is a reason to change octaves; it is not a license to
    /// lose an idea — and a great deal of the ear's sense of "the verse is different" lives in having taken
    /// the bass away, which is a fact it must be able to hear.
    /// </summary>
    private static void FoldUnreachableBands(Dictionary<RegisterBand, List<ChordToneRole>> bands, IReadOnlyList<RegisterBand> usable)
    {
        // With no usable register, every role is dropped and Build returns an empty list.
        if (usable.Count == 0)
        {
            foreach (RegisterBand band in RegisterBands.All)
            {
                bands[band].Clear();
            }

            return;
        }

        // The first usable entry is treated as the floor, so callers must list usable bands lowest
        // first.
        RegisterBand floor = usable[0];
        var folded = new List<ChordToneRole>();
        foreach (RegisterBand band in RegisterBands.All)
        {
            if (!usable.Contains(band))
            {
                folded.AddRange(bands[band]);
                bands[band].Clear();
            }
        }

        // Folded roles go before the floor's own; Distinct keeps first occurrences, so a duplicate
        // Root sounds once.
        folded.AddRange(bands[floor]);
        bands[floor] = folded.Distinct().ToList();
    }

    /// <summary>
    /// Removes at most one role, the first present in TrimOrder; an empty list is left unchanged.
    /// </summary>
    private static void TrimOne(List<ChordToneRole> roles)
    {
        foreach (ChordToneRole role in ChordToneResolver.TrimOrder)
        {
            if (roles.Remove(role))
            {
                return;
            }
        }
    }
}
