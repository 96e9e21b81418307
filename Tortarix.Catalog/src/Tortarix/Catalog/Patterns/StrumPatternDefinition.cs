using System.Collections.Immutable;

namespace Tortarix.Catalog.Patterns;

/// <summary>A versioned strum cycle that a process can walk in order.</summary>
public sealed record StrumPatternDefinition
{
	/// <summary>Who authored this pattern, and when.</summary>
	public AuthorInfo? CreatedBy { get; init; }

	/// <summary>Free-form authoring notes.</summary>
	public string? Description { get; init; }

	/// <summary>Broad genres this pattern fits.</summary>
	public ImmutableArray<string> Genres { get; init; } = ImmutableArray<string>.Empty;

	/// <summary>Stable identifier within the catalog.</summary>
	public required string Id { get; init; }

	/// <summary>Display name.</summary>
	public required string Name { get; init; }

	/// <summary>Section labels this pattern suits.</summary>
	public ImmutableArray<string> SectionAffinity { get; init; } = ImmutableArray<string>.Empty;

	/// <summary>The ordered strum cycle the process walks.</summary>
	public ImmutableArray<StrumStepDefinition> Steps { get; init; } = ImmutableArray<StrumStepDefinition>.Empty;

	/// <summary>Grid resolution in steps per bar.</summary>
	public int StepsPerBar { get; init; } = 16;

	/// <summary>Free-form tags for search and filtering.</summary>
	public ImmutableArray<string> Tags { get; init; } = ImmutableArray<string>.Empty;

	/// <summary>Notated time signature.</summary>
	public string TimeSignature { get; init; } = "4/4";

	/// <summary>Schema version of this pattern record.</summary>
	public int Version { get; init; }
}
