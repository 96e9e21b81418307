/*
 * Combines a track's effect chain with a pattern placement's effects, letting the placement
 * override the track one slot at a time.
 */
using System.Collections.Generic;
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Effects;

public static class TrackEffectRouter
{
    public static IEnumerable<AudioEffectSettings> GetAllEffects(Track track, PatternPlacement placement)
    {
        var placementSlots = new HashSet<AudioEffectSlot>();
        foreach (var e in placement.Effects.Effects)
            placementSlots.Add(e.Slot);

        // Track effects come first in chain order, skipping overridden slots, followed by every
        // placement effect. Track A, B, C with placement B' yields A, C, B'.
        foreach (var e in track.EffectStore.Chain.Effects)
        {
            if (!placementSlots.Contains(e.Slot))
                yield return e;
        }

        foreach (var e in placement.Effects.Effects)
            yield return e;
    }

    public static AudioEffectSettings? GetEffect(Track track, AudioEffectSlot slot,
        PatternPlacement placement)
    {
        // Prefers the placement's effect for the slot and falls back to the track's.
        return placement.Effects.Get(slot) ?? track.EffectStore.Get(slot);
    }
}
