using System.Collections.Immutable;
using Tortarix.Core.Effects;

namespace Tortarix.Catalog.Patterns;

/// <summary>A catalog effect combo: effect slots with presets and parameters, and automation lanes.</summary>
public sealed record EffectComboDefinition
{
    public ImmutableArray<EffectComboAutomationLane> AutomationLanes { get; init; } = [];
    public string? Category { get; init; }
    public AuthorInfo? CreatedBy { get; init; }
    public string? Description { get; init; }
    public ImmutableArray<EffectComboEntry> Effects { get; init; } = [];
    public ImmutableArray<string> Genres { get; init; } = [];
    public required string Id { get; init; }
    public ImmutableArray<string> InstrumentHints { get; init; } = [];
    public required string Name { get; init; }
    public ImmutableArray<string> Tags { get; init; } = [];
    public int Version { get; init; }
}

public sealed record EffectComboEntry
{
    public AudioEffectSlot Slot { get; init; }
    public bool Enabled { get; init; }
    public string? PresetName { get; init; }
    public ImmutableDictionary<string, double> Parameters { get; init; } = ImmutableDictionary<string, double>.Empty;
}

public sealed record EffectComboAutomationLane
{
    public AudioEffectSlot Slot { get; init; }
    public required string ParameterName { get; init; }
    public string? Shape { get; init; }
    public ImmutableArray<EffectComboAutomationPoint> Points { get; init; } = [];
}

public sealed record EffectComboAutomationPoint
{
    public double Position { get; init; }
    public double Value { get; init; }
}
