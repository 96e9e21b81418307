using System.Collections.Immutable;

namespace Tortarix.Catalog.Patterns;

/// <summary>A catalog piano articulation pattern: a feel, pedalling and timed events for a span of notes.</summary>
public sealed record PianoArticulationPatternDefinition
{
    public AuthorInfo? CreatedBy { get; init; }
    public string? Description { get; init; }
    public ImmutableArray<ArticulationEvent> Events { get; init; } = [];
    public ArticulationFeel Feel { get; init; } = new();
    public required string Id { get; init; }
    public required string Name { get; init; }
    public ArticulationPedal? Pedal { get; init; }
    public ArticulationScope Scope { get; init; } = new();
    public ImmutableArray<string> Tags { get; init; } = [];
    public ArticulationTimingMode TimingMode { get; init; }
    public int Version { get; init; }
}

/// <summary>The span of notes and beats a piano articulation pattern fits.</summary>
public sealed record ArticulationScope
{
    public int MinNotes { get; init; }
    public int MaxNotes { get; init; }
    public int? IdealNotes { get; init; }
    public double MinBeats { get; init; }
    public double MaxBeats { get; init; }
    public double? IdealBeats { get; init; }
}
