using Tortarix.Theory.Harmonies;

namespace Tortarix.UI.Harmony.Melody;

/// <summary>
/// What <see cref="RecommendationService.ComputeSuggestion"/> offers for the next note: the duration
/// panel slot to suggest, the rating of the drawn duration, and a rest to insert; null where there
/// is nothing to offer.
/// </summary>
public readonly record struct DurationSuggestion(int? SuggestedIndex, SuggestionRating? Rating, long? RestDuration);
