using System.Collections.Immutable;
using Tortarix.Sequencer.Articulation;

namespace Tortarix.Catalog.Patterns;

/// <summary>A catalog organ comping preset: a step grid of actions with voicing, expression and Leslie speed.</summary>
public sealed record OrganCompingPresetDefinition
{
    public AuthorInfo? CreatedBy { get; init; }
    public string? Description { get; init; }
    public OrganExpression? Expression { get; init; }
    public ImmutableArray<string> Genres { get; init; } = [];
    public required string Id { get; init; }
    public LeslieSpeed? LeslieSpeed { get; init; }
    public required string Name { get; init; }
    public OrganRegistration? Registration { get; init; }
    public ImmutableArray<string> SectionAffinity { get; init; } = [];
    public ImmutableArray<OrganCompingStep> Steps { get; init; } = [];
    public int StepsPerBar { get; init; } = 16;
    public ImmutableArray<string> Tags { get; init; } = [];
    public string TimeSignature { get; init; } = "4/4";
    public int Version { get; init; }
    public OrganVoicing? Voicing { get; init; }
}

/// <summary>The swell of an organ preset from its start level to its end level.</summary>
public sealed record OrganExpression
{
    public DynamicLevel? Start { get; init; }
    public DynamicLevel? End { get; init; }
    public DynamicCurve? Curve { get; init; }
}
