/*
 * Trigger kinds an articulation can send, each carrying optional Channel and LeadTimeMs values
 * from the base record.
 */
namespace Tortarix.Audio;

public abstract record ArticulationTrigger
{
    public int? Channel { get; init; }
    public int? LeadTimeMs { get; init; }
}

public sealed record KeyswitchTrigger(int Note) : ArticulationTrigger;

public sealed record CcTrigger(int Controller, int Value) : ArticulationTrigger;

public sealed record ProgramChangeTrigger(int Program) : ArticulationTrigger;
