using System.Diagnostics.CodeAnalysis;
using Tortarix.Core.Effects;

namespace Tortarix.UI.Effects;

/// <summary>
/// The visualizer for an effect slot's popup. Compressor and Sidekick are built by the strip
/// itself (they need the track); slots without a visualizer get none.
/// </summary>
internal static class EffectHeroFactory
{
    public static bool TryCreate(AudioEffectSlot slot, EffectCardViewModel vm, [NotNullWhen(true)] out IEffectHero? hero)
    {
        hero = slot switch
        {
            AudioEffectSlot.AutoPan => new AutoPanVisualizer(vm),
            AudioEffectSlot.Bitcrusher => new BitcrusherVisualizer(vm),
            AudioEffectSlot.Chorus => new ChorusVisualizer(vm),
            AudioEffectSlot.Delay => new DelayVisualizer(vm),
            AudioEffectSlot.Equalizer => new EqualizerVisualizer(vm),
            AudioEffectSlot.Filter => new FilterVisualizer(vm),
            AudioEffectSlot.Gate => new GateVisualizer(vm),
            AudioEffectSlot.Reverb => new ReverbVisualizer(vm),
            AudioEffectSlot.Saturation => new SaturationVisualizer(vm),
            AudioEffectSlot.Scratch => new ScratchVisualizer(vm),
            AudioEffectSlot.StereoWidener => new StereoWidenerVisualizer(vm),
            AudioEffectSlot.Tone => new ToneVisualizer(vm),
            AudioEffectSlot.Vinyl => new VinylVisualizer(vm),
            AudioEffectSlot.Volume => new VolumeVisualizer(vm),
            _ => null,
        };
        return hero is not null;
    }
}
