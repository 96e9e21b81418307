namespace Tortarix.Core.Effects;

/// <summary>
/// Closed DSP slot vocabulary used by a composition-wide downmix program.
/// </summary>
public enum AudioEffectSlot
{
    /// <summary>
    /// Slot order fixes the integer value of each member; add new slots at the end so stored values
    /// keep their meaning.
    /// </summary>
    Compressor,
    Tone,
    Chorus,
    Delay,
    Reverb,
    Saturation,
    Bitcrusher,
    Phaser,
    AutoPan,
    StereoWidener,
    Vinyl,

    Gate,
    Volume,
    Pitch,
    Filter,
    Wah,

    Sidekick,
    Equalizer,
    GraphicEq,
    Scratch,
    Vibrato,
    DigitalFx,
}
