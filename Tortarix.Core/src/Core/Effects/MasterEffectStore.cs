/*
 * Master effects as a slot-addressed chain, plus an optional sidechain source track id that is
 * null when unset.
 */
namespace Tortarix.Core.Effects;

public sealed class MasterEffectStore
{
    public EffectChain Chain { get; } = new();

    public AudioEffectSettings? Get(AudioEffectSlot slot) => Chain.Get(slot);

    public void Set(AudioEffectSlot slot, AudioEffectSettings? settings) =>
        Chain.Set(slot, settings);

    public string? SidechainSourceTrackId { get; set; }
}
