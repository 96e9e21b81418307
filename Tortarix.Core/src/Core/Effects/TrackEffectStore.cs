/*
 * Per-track effects held in one chain; Get and Set forward slot lookups to it.
 */
namespace Tortarix.Core.Effects;

public sealed class TrackEffectStore
{
    public EffectChain Chain { get; } = new();

    public AudioEffectSettings? Get(AudioEffectSlot slot) => Chain.Get(slot);

    public void Set(AudioEffectSlot slot, AudioEffectSettings? settings) =>
        Chain.Set(slot, settings);
}
