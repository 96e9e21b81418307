using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.Projects.Recommendations;

/// <summary>A suggested pitch at a beat.</summary>
public readonly record struct NoteRecommendation(PitchClass Pitch, SuggestionRating Rating);
