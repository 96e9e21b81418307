using System.Collections.Generic;

namespace Tortarix.Projects.Recommendations;

/// <summary>
/// Strategy for proposing note lengths around a cursor position given an
/// existing track of instrument blocks.
/// </summary>
public interface IDurationRecommender
{
	/// <summary>Short machine-friendly id seen in settings + logs.</summary>
	string Name { get; }

	/// <summary>Human label shown in Settings and the Suggest modal.</summary>
	string Title { get; }

	/// <summary>One-paragraph description shown under the title.</summary>
	string Description { get; }

	/// <summary>
	/// Produce recommendation values sorted best-first.
	/// </summary>
	List<DurationRecommendation> Recommend(RecommendationContext ctx, long cursorTick);
}
