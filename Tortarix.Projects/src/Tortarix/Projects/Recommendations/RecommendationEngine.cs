using System.Collections.Generic;
using Tortarix.Projects.Recommendations;

namespace Tortarix.Projects.Recommendations;

/// <summary>
/// Produces chord, duration and note recommendations for the edited track
/// without changing the song. The caller chooses one and commits it, or
/// ignores them all and edits manually.
/// </summary>
public sealed class RecommendationEngine
{
    /// <summary>
    /// Each recommender instance is created once and reused across calls on this engine.
    /// </summary>
    private readonly ChordRecommendationEngine chordRecommender = new();

    private readonly MetricPositionDurationRecommender durationRecommender = new();

    private readonly NoteRecommendationEngine noteRecommender = new();

    /// <summary>
    /// Returns ranked chord recommendations for the current state in the edited
    /// track.
    /// </summary>
    public List<ChordRecommendation> RecommendChords(RecommendationContext ctx,  InstrumentTraits traits)
    {
        return chordRecommender.Recommend(ctx, traits);
    }

    /// <summary>
    /// Returns ranked duration recommendations for the current state in the
    /// edited track.
    /// </summary>
    public List<DurationRecommendation> RecommendDurations(RecommendationContext ctx, long cursorTick)
    {
        return durationRecommender.Recommend(ctx, cursorTick);
    }

    /// <summary>
    /// Returns ranked note recommendations for the current state in the edited
    /// track.
    /// </summary>
    public List<NoteRecommendation> RecommendNotes(RecommendationContext ctx, InstrumentTraits traits)
    {
        return noteRecommender.Recommend(ctx, traits);
    }

    /// <summary>
    /// Registers the canonical chord recommendation progressions.
    /// </summary>
    public static void SetChordProgressions(IReadOnlyList<int[]> progressions)
    {
        PatternChordDetector.SetCatalogProgressions(progressions);
    }
}
