using Tortarix.Core.Effects;

namespace Tortarix.Sequencer.Playback;

/// <summary>A scheduled absolute parameter value for the tick loop to apply at <paramref name="Tick"/> into a track slot.</summary>
public readonly record struct ScheduledAutomationEvent(long Tick, int NativeTrackId, AudioEffectSlot Slot, int ParamIndex, float Value);
