using System.Collections.Immutable;

namespace Tortarix.Catalog.Patterns
{
    /// <summary>
    /// Id and Name must be set in every initializer. Unlike ArpeggioPatternDefinition,
    /// TimeSignature has no "4/4" default, so an omitted value stays null. Sections start as Empty,
    /// and their order is the playback order. Equality on Sections, Genres and Tags compares array
    /// references, so two arrangements built separately are unequal even with identical sections.
    /// </summary>
    public sealed record ArrangementDefinition
    {
        /// <summary>
        /// Attribution of the catalog author who created this entry.
        /// </summary>
        public AuthorInfo CreatedBy { get; init; }

        /// <summary>
        /// Optional human-readable description.
        /// </summary>
        public string Description { get; init; }

        /// <summary>
        /// Free-text genre labels. Suggested: techno, deep-house, ambient, funk, jazz, darksynth.
        /// </summary>
        /// <remarks>
        /// Optional; defaults to empty.
        /// </remarks>
        public ImmutableArray<string> Genres { get; init; } = ImmutableArray<string>.Empty;

        /// <summary>
        /// Stable, lowercase, semantic identifier.
        /// </summary>
        public required string Id { get; init; }

        /// <summary>
        /// Human-readable display name.
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// Ordered sections to expand into instruments.
        /// </summary>
        public ImmutableArray<ArrangementSectionDefinition> Sections { get; init; } = ImmutableArray<ArrangementSectionDefinition>.Empty;

        /// <summary>
        /// Free-text tags for filtering.
        /// </summary>
        /// <remarks>
        /// Optional; defaults to empty.
        /// </remarks>
        public ImmutableArray<string> Tags { get; init; } = ImmutableArray<string>.Empty;

        /// <summary>
        /// Tempo range allowed for this arrangement.
        /// </summary>
        public ArrangementTempoRange TempoRange { get; init; }

        /// <summary>
        /// Time signature for this arrangement in "numerator/denominator" form. E.g., "4/4", "3/4", "5/4".
        /// </summary>
        public string TimeSignature { get; init; }

        /// <summary>
        /// Schema version of this definition.
        /// </summary>
        public int Version { get; init; }
    }
}
