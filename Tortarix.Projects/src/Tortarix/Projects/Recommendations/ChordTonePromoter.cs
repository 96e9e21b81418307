using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Projects.Recommendations;

/// <summary>
/// Promotes chord tones based on the active chord.
/// </summary>
public static class ChordTonePromoter
{
    /// <summary>
    /// Promotes chord tone slots to STRONG rating.
    /// </summary>
    public static void Promote(Dictionary<PitchClass, SuggestionRating> ratings, Chord chord)
    {
        // Only keys already in the map are raised, so a chord tone with no rating entry is never
        // added.
        foreach (var pc in chord.PitchClasses())
            if (ratings.ContainsKey(pc)) ratings[pc] = SuggestionRating.Good;
    }

    /// <summary>
    /// Finds the active chord at <paramref name="tick"/>, extracts its pitch classes,
    /// and promotes those slots to STRONG.
    /// </summary>
    public static void PromoteFromProgression(
        Dictionary<PitchClass, SuggestionRating> ratings,
        IReadOnlyList<HarmonicSlot> progression, long tick)
    {
        // A null chord leaves every rating unchanged.
        var chord = HarmonicSlot.ActiveChordAt(progression, tick);
        if (chord is not null) Promote(ratings, chord);
    }
}
