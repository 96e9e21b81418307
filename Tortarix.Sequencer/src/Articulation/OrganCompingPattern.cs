using System.Collections.Immutable;

namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// A rhythmic accompaniment pattern: a fixed grid of steps that cycles
/// across the section.
/// </summary>
public sealed class OrganCompingPattern
{
    /// <summary>Optional dynamics applied across the section.</summary>
    public OrganCompingExpression? Expression { get; init; }

    /// <summary>Short identifier — e.g. "happy", "stomp", "double".</summary>
    public string Id { get; init; } = "";

    /// <summary>Full display label used in the UI picker — e.g. "🎹 Happy Trails".</summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// The repeating cell: one <see cref="OrganCompingStep"/> per grid position.
    /// </summary>
    public ImmutableArray<OrganCompingStep> Steps { get; init; } = ImmutableArray<OrganCompingStep>.Empty;

    /// <summary>
    /// Number of grid positions per bar: 16 = 16th-note resolution,
    /// 8 = eighth-note subdivision, etc.
    /// </summary>
    public int StepsPerBar { get; init; } = 16;
}
