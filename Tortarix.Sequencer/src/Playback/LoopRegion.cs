namespace Tortarix.Sequencer.Playback;

/// <summary>The span the transport repeats, from its start tick up to (not including) its end tick.</summary>
public sealed record LoopRegion(long StartTick, long EndTick);
