using System.Collections.Immutable;

namespace Tortarix.Catalog.Patterns;

/// <summary>A preset for phrasing a single note at a time on a string instrument.</summary>
public sealed record StringBowingPresetDefinition
{
	/// <summary>The bowing shape — one stroke per note.</summary>
	public ImmutableArray<BowStrokeType> Bowing { get; init; } = ImmutableArray<BowStrokeType>.Empty;

	/// <summary>Who authored this preset, and when.</summary>
	public AuthorInfo? CreatedBy { get; init; }

	/// <summary>Optional degree motion across the run.</summary>
	public ImmutableArray<int> Degrees { get; init; } = ImmutableArray<int>.Empty;

	/// <summary>Free-form authoring notes.</summary>
	public string? Description { get; init; }

	/// <summary>Optional shape for dynamics across the run.</summary>
	public DynamicCurve? DynamicCurve { get; init; }

	/// <summary>Optional dynamic level at the end of the run.</summary>
	public DynamicLevel? DynamicEnd { get; init; }

	/// <summary>Optional dynamic level at the start of the run.</summary>
	public DynamicLevel? DynamicStart { get; init; }

	/// <summary>Genres this preset fits.</summary>
	public ImmutableArray<string> Genres { get; init; } = ImmutableArray<string>.Empty;

	/// <summary>Stable identifier within the catalog.</summary>
	public required string Id { get; init; }

	/// <summary>Display name.</summary>
	public required string Name { get; init; }

	/// <summary>Optional per-note duration ratios.</summary>
	public ImmutableArray<double> Rhythm { get; init; } = ImmutableArray<double>.Empty;

	/// <summary>Which sections this preset suits.</summary>
	public ImmutableArray<string> SectionAffinity { get; init; } = ImmutableArray<string>.Empty;

	/// <summary>An optional subfamily.</summary>
	public string? Subfamily { get; init; }

	/// <summary>Free-form tags for search and filtering.</summary>
	public ImmutableArray<string> Tags { get; init; } = ImmutableArray<string>.Empty;

	/// <summary>An optional articulation applied to every note.</summary>
	public StringArticulation? ToneMode { get; init; }

	/// <summary>Optional per-note velocity percentages.</summary>
	public ImmutableArray<double> Velocities { get; init; } = ImmutableArray<double>.Empty;

	/// <summary>Schema version of this preset.</summary>
	public int Version { get; init; }
}
