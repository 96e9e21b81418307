using Tortarix.Core.Effects;

namespace Tortarix.Sequencer.Playback;

/// <summary>
/// A whole track-level slot-chain replacement fired by the tick loop — the resolved insert-entity chain of an arrangement placement
/// entering its window. Applied atomically via <c>INativeAudio.SetTrackEffects</c> (so a processor swap never breaks state).
/// </summary>
public readonly record struct ScheduledEffectChange(long Tick, int NativeTrackId, IReadOnlyList<AudioEffectSettings> Effects);
