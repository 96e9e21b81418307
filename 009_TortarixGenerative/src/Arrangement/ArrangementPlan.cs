using System.Collections.Immutable;

namespace Tortarix.Generative.Arrangement;

public sealed record ArrangementPlan
{
    public required int Seed { get; init; }
    public required float SwingRatio { get; init; }
    public required ImmutableArray<SectionPlan> Sections { get; init; }

    /// <summary>
    /// Out-of-range indices give null rather than throwing.
    /// </summary>
    public SectionPlan? SectionAt(int index) => index < 0 || index >= Sections.Length ? null : Sections[index];
}
