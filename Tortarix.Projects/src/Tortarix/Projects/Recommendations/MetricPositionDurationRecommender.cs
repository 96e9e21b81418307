using System.Collections.Immutable;
using Formatting;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Projects.Recommendations;

/// <summary>
/// Recommends note durations based on metric strength -- the gravity of the
/// cursor's bar position.
/// </summary>
public sealed class MetricPositionDurationRecommender : IDurationRecommender
{
    /// <summary>
    /// Index i into this table doubles as the note's strength level in RateWithMetricPlacement and
    /// as the index into the genre rhythm weights, so the order of SequencerClock.Durations
    /// matters.
    /// </summary>
    private static readonly long[] durations = SequencerClock.Durations;

    public string Name => StringTable.DecodedString367();
    public string Title => StringTable.DecodedString368();
    public string Description => StringTable.DecodedString369();

    public List<DurationRecommendation> Recommend(RecommendationContext ctx, long cursorTick)
    {
        // Strength runs from 4 on the downbeat to 0 off every 240-tick grid point.
        int strength = GetBeatLevel(cursorTick);

        // Ticks left to the bar line, never zero: on a downbeat this is a full bar, not 0.
        long barEnd = SequencerClock.TicksPerBar - (cursorTick % SequencerClock.TicksPerBar);
        var recommendations = new List<DurationRecommendation>(durations.Length);

        // Null when there is no progression or no slot starts after the cursor; then no duration
        // is degraded for crossing a chord change.
        long? nextChange = NextHarmonicBoundary(ctx.HarmonicProgression, cursorTick);

        for (int i = 0; i < durations.Length; i++)
        {
            long dur = durations[i];
            var rating = RateWithMetricPlacement(i, strength);

            // A note that would run past the bar line loses one rating step; a note ending exactly
            // on the bar line does not.
            if (dur > barEnd)
                rating = Degrade(rating);

            // Crossing the next chord change costs one more step, so a long note can fall from
            // Ideal to Neutral.
            if (nextChange is not null && cursorTick + dur > nextChange.Value)
                rating = Degrade(rating);

            recommendations.Add(new DurationRecommendation(dur, rating));
        }

        // Genre weights run last so they can lift a rating that the bar and chord checks lowered.
        ApplyRhythmWeights(recommendations, ctx);
        return recommendations;
    }

    /// <summary>
    /// Classifies the metric strength at a given tick position, from 4 (start of bar) down to 0.
    /// </summary>
    internal static int GetBeatLevel(long tick)
    {
        long posInBar = tick % SequencerClock.TicksPerBar;

        // Down beat of bar
        if (posInBar == 0) return 4;

        // Checks go from coarsest to finest grid, so each position gets its strongest level; e.g.
        // tick 1440 is level 2, tick 1200 is level 1.
        if (posInBar % 960 == 0) return 3;

        if (posInBar % 480 == 0) return 2;

        if (posInBar % 240 == 0) return 1;

        return 0;
    }

    /// <summary>
    /// Applies rhythm profile weights from the active genre as a secondary signal.
    /// Notes whose weight is above the average get upgraded by one step.
    /// </summary>
    private static void ApplyRhythmWeights(List<DurationRecommendation> recommendations, RecommendationContext ctx)
    {
        var weights = ctx.Genre?.RhythmWeights ?? [];
        // Covers a null genre, a default array and an empty array alike.
        if (weights.IsDefaultOrEmpty) return;

        float sum = 0f;
        for (var i = 0; i < weights.Length; i++) sum += weights[i];
        var avg = sum / weights.Length;

        // Weights are matched to recommendations by index; extra weights or extra durations are
        // ignored.
        for (var i = 0; i < weights.Length && i < recommendations.Count; i++)
        {
            // Only weights strictly above the mean count, so a uniform profile upgrades nothing.
            if (weights[i] <= avg) continue;

            var rec = recommendations[i];
            if (rec.Rating == SuggestionRating.Good) continue;

            recommendations[i] = rec with { Rating = Upgrade(rec.Rating) };
        }
    }

    /// <summary>
    /// Poor is the floor; degrading it again leaves it unchanged.
    /// </summary>
    private static SuggestionRating Degrade(SuggestionRating rating) => rating switch
    {
        SuggestionRating.Good => SuggestionRating.Neutral,
        SuggestionRating.Neutral => SuggestionRating.Poor,
        _ => rating,
    };

    private static SuggestionRating Upgrade(SuggestionRating rating) => rating switch
    {
        SuggestionRating.Neutral => SuggestionRating.Good,
        SuggestionRating.Poor => SuggestionRating.Neutral,
        _ => rating,
    };

    /// <summary>
    /// Rates a note duration by the difference between its strength level and
    /// the cursor's strength level.
    /// </summary>
    private static SuggestionRating RateWithMetricPlacement(int noteStrength, int cursorStrength)
    {
        // e.g. duration index 2 at a level-4 cursor gives diff -2, Good; index 5 at a level-1
        // cursor gives diff 4, Poor.
        var diff = noteStrength - cursorStrength;

        return diff switch
        {
            // Equal or up to two levels weaker
            >= -2 and <= 0 => SuggestionRating.Good,
            // Much weaker
            < -2 => SuggestionRating.Neutral,
            // One step stronger
            1 => SuggestionRating.Neutral,
            // Much stronger
            _ => SuggestionRating.Poor,
        };
    }

    private static long? NextHarmonicBoundary(
        IReadOnlyList<HarmonicSlot>? progression, long cursorTick)
    {
        // The first slot starting after the cursor is returned, so this expects the slots in
        // ascending start order.
        if (progression is null || progression.Count == 0) return null;

        foreach (var hs in progression)
        {
            if (hs.StartTick > cursorTick)
                return hs.StartTick;
        }

        return null;
    }
}
