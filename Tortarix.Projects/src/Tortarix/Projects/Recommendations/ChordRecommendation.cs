using Tortarix.Theory.Harmonies;

namespace Tortarix.Projects.Recommendations;

/// <summary>A suggested chord for a beat.</summary>
public readonly record struct ChordRecommendation(Chord Chord, SuggestionRating Rating, string? Roman = null);
