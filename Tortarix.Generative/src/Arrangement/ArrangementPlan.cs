using System.Collections.Immutable;

namespace Tortarix.Generative.Arrangement;

public sealed record ArrangementPlan
{
    public required int Seed { get; init; }
    public required float SwingRatio { get; init; }
    public required ImmutableArray<SectionPlan> Sections { get; init; }

    /// <summary>A plan with no sections: <see cref="SectionAt"/> gives null for every index.</summary>
    public static ArrangementPlan Empty { get; } = new() { Seed = 0, SwingRatio = 0f, Sections = ImmutableArray<SectionPlan>.Empty };

    /// <summary>
    /// Out-of-range indices give null rather than throwing.
    /// </summary>
    public SectionPlan? SectionAt(int index) => index < 0 || index >= Sections.Length ? null : Sections[index];
}
