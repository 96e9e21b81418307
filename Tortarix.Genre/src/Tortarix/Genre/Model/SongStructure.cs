using System.Collections.Immutable;

namespace Tortarix.Genre.Model
{
    /// <summary>
    /// Defines section structure conventions for a genre.
    /// </summary>
    public sealed record SongStructure
    {
        /// <summary>
        /// Section types commonly used, with typical lengths.
        /// </summary>
        public required ImmutableArray<SectionDefinition> AvailableSections { get; init; } = ImmutableArray<SectionDefinition>.Empty;

        /// <summary>
        /// Default section order for this genre (loosely—actual arrangement varies).
        /// </summary>
        public required ImmutableArray<SectionRole> DefaultArrangement { get; init; } = ImmutableArray<SectionRole>.Empty;
    }
}
