using Tortarix.Theory.Harmonies;

namespace Tortarix.Projects.Recommendations;

/// <summary>A suggestion for the length of the next note.</summary>
public readonly record struct DurationRecommendation(long DurationTicks, SuggestionRating Rating);
