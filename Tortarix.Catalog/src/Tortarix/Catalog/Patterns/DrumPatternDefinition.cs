using System.Collections.Immutable;

namespace Tortarix.Catalog.Patterns;

/// <summary>A catalog drum pattern: per-voice step velocities (0 = no hit) and accent variations.</summary>
public sealed record DrumPatternDefinition
{
    public ImmutableArray<DrumAccent> Accents { get; init; } = [];
    public AuthorInfo? CreatedBy { get; init; }
    public string? Description { get; init; }
    public ImmutableArray<string> Genres { get; init; } = [];
    public required string Id { get; init; }
    public required string Name { get; init; }
    public ImmutableArray<string> SectionAffinity { get; init; } = [];
    public int StepsPerBar { get; init; } = 16;
    public ImmutableArray<string> Tags { get; init; } = [];
    public string TimeSignature { get; init; } = "4/4";
    public int Version { get; init; }
    /// <summary>One lane per drum voice, named by its role.</summary>
    public ImmutableArray<DrumVoicePattern> Voices { get; init; } = [];
}

public sealed record DrumVoicePattern
{
    public required string Voice { get; init; }
    public ImmutableArray<double> Steps { get; init; } = [];
}

/// <summary>Lanes that replace the pattern's own every few bars.</summary>
public sealed record DrumAccent
{
    public required string Name { get; init; }
    public int PlayEveryNBars { get; init; }
    public ImmutableArray<DrumVoicePattern> Voices { get; init; } = [];
}
