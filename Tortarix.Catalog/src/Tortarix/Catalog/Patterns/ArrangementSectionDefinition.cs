using System.Collections.Immutable;

namespace Tortarix.Catalog.Patterns
{
    /// <summary>
    /// Only Role is required. An omitted ChordProgressionRef is null, and an omitted Bars or
    /// EnergyLevel is zero. The record does not itself keep EnergyLevel within 0–1 or reject zero
    /// or negative Bars.
    /// </summary>
    public sealed record ArrangementSectionDefinition
    {
        /// <summary>
        /// Section length in bars.
        /// </summary>
        public int Bars { get; init; }

        /// <summary>
        /// Catalog ID of the chord progression referenced by this section.
        /// </summary>
        public string? ChordProgressionRef { get; init; }

        /// <summary>
        /// 0–1 normalized.
        /// </summary>
        public double EnergyLevel { get; init; }

        /// <summary>
        /// Optional generator refs used by this section.
        /// </summary>
        /// <remarks>
        /// Optional; defaults to empty.
        /// </remarks>
        public ImmutableArray<ArrangementCatalogRef> GeneratorRefs { get; init; } = ImmutableArray<ArrangementCatalogRef>.Empty;

        /// <summary>
        /// Free-text instrument labels. Suggested: Pads, Bass, Drums, Lead, FX, Percussion.
        /// </summary>
        /// <remarks>
        /// Optional; defaults to empty.
        /// </remarks>
        public ImmutableArray<string> Instruments { get; init; } = ImmutableArray<string>.Empty;

        /// <summary>
        /// Catalog IDs of presets referenced by this section.
        /// </summary>
        /// <remarks>
        /// Optional; defaults to empty.
        /// </remarks>
        public ImmutableArray<ArrangementCatalogRef> PresetRefs { get; init; } = ImmutableArray<ArrangementCatalogRef>.Empty;

        /// <summary>
        /// Free-text section roles. Suggested: intro, build, peak, break, outro.
        /// </summary>
        public required string Role { get; init; }
    }
}
