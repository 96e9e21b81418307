using System.Collections.Immutable;

namespace Tortarix.Catalog.Patterns
{
    /// <summary>
    /// Compiler-generated record equality compares each ImmutableArray member by its underlying
    /// array reference, not element by element, so two entries with equal but separately built
    /// Degrees or Steps compare unequal. Omitted collections start as Empty rather than default, so
    /// Length and enumeration need no IsDefault check unless a caller explicitly assigns default.
    /// StepsPerBar and TimeSignature are independent: with 4/4 and four sixteenths per beat, 4 × 4
    /// = 16. A 3/4 pattern would need 3 × 4 = 12, but StepsPerBar stays 16 unless set.
    /// </summary>
    public sealed record ArpeggioPatternDefinition
    {
        /// <summary>
        /// Attribution of the catalog author who created this entry.
        /// </summary>
        public AuthorInfo CreatedBy { get; init; }

        /// <summary>
        /// Maps step indices to scale degrees (0-indexed into the mode's relative pattern). Negative values and values beyond the scale size indicate octave wrapping.
        /// </summary>
        /// <remarks>
        /// Optional; defaults to empty.
        /// </remarks>
        public ImmutableArray<int> Degrees { get; init; } = ImmutableArray<int>.Empty;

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
        /// Octave shift per degree group (same length pattern as steps). Positive lifts, negative drops.
        /// </summary>
        /// <remarks>
        /// Optional; defaults to empty (no octave shifts).
        /// </remarks>
        public ImmutableArray<int> OctaveOffsets { get; init; } = ImmutableArray<int>.Empty;

        /// <summary>
        /// Free-text section labels. Suggested: drop-section, break, verge, push-section.
        /// </summary>
        /// <remarks>
        /// Optional; defaults to empty.
        /// </remarks>
        public ImmutableArray<string> SectionAffinity { get; init; } = ImmutableArray<string>.Empty;

        /// <summary>
        /// Ordered per-step durations in sixteenths.
        /// </summary>
        /// <remarks>
        /// Optional; defaults to empty.
        /// </remarks>
        public ImmutableArray<double> Steps { get; init; } = ImmutableArray<double>.Empty;

        /// <summary>
        /// Known-good bar resolution, such as sixteenth note or eighth note.
        /// </summary>
        /// <remarks>
        /// Optional; defaults to 16 (time signature default → 4 sixteenths per beat).
        /// </remarks>
        public int StepsPerBar { get; init; } = 16;

        /// <summary>
        /// Free-text tags for filtering.
        /// </summary>
        /// <remarks>
        /// Optional; defaults to empty.
        /// </remarks>
        public ImmutableArray<string> Tags { get; init; } = ImmutableArray<string>.Empty;

        /// <summary>
        /// Time signature for this pattern in "numerator/denominator" form. E.g., "4/4", "3/4", "5/4".
        /// </summary>
        /// <remarks>
        /// Optional; defaults to "4/4".
        /// </remarks>
        public string TimeSignature { get; init; } = "4/4";

        /// <summary>
        /// Schema version of this definition.
        /// </summary>
        public int Version { get; init; }
    }
}
