namespace Tortarix.Core.Effects;

public static class EffectSlotExtensions
{
    /// <summary>
    /// Slots not listed here, such as Gate, Vinyl and Scratch, fall into Character.
    /// </summary>
    public static EffectCategory GetCategory(this AudioEffectSlot slot) => slot switch
    {
        // Shape — change the character/timing/amplitude of the sound
        AudioEffectSlot.Compressor or AudioEffectSlot.Saturation or AudioEffectSlot.Bitcrusher or AudioEffectSlot.Volume or AudioEffectSlot.Sidekick => EffectCategory.Shape,

        // Color — change frequency balance and tone
        AudioEffectSlot.Tone or AudioEffectSlot.Chorus or AudioEffectSlot.Phaser or AudioEffectSlot.Pitch or AudioEffectSlot.Filter or AudioEffectSlot.Wah or AudioEffectSlot.Equalizer or AudioEffectSlot.GraphicEq => EffectCategory.Color,

        // Space — spatial placement in the mix
        AudioEffectSlot.Delay or AudioEffectSlot.Reverb or AudioEffectSlot.AutoPan or AudioEffectSlot.StereoWidener => EffectCategory.Space,

        // Character — everything else (transforms, special effects, utility)
        _ => EffectCategory.Character
    };

    /// <summary>
    /// Listing Section explicitly is redundant with the default, but it documents the intended
    /// placement of those slots.
    /// </summary>
    public static EffectLevel GetLevel(this AudioEffectSlot slot) => slot switch
    {
        // Instrument — almost always right for a single patch/kit
        AudioEffectSlot.Compressor or AudioEffectSlot.Tone or AudioEffectSlot.Chorus or AudioEffectSlot.Saturation or AudioEffectSlot.Bitcrusher or AudioEffectSlot.Phaser or AudioEffectSlot.Pitch or AudioEffectSlot.Wah or AudioEffectSlot.Equalizer or AudioEffectSlot.GraphicEq => EffectLevel.Instrument,

        // Section — best on a whole role (comp pads, harmony bus)
        AudioEffectSlot.Delay or AudioEffectSlot.Reverb or AudioEffectSlot.Sidekick or AudioEffectSlot.AutoPan or AudioEffectSlot.StereoWidener or AudioEffectSlot.Gate or AudioEffectSlot.Filter or AudioEffectSlot.Volume or AudioEffectSlot.Vinyl or AudioEffectSlot.Scratch => EffectLevel.Section,

        _ => EffectLevel.Section // Anything else defaults to Section
    };

    /// <summary>
    /// Lower values run earlier in the chain. Every listed slot has a distinct value from 0 to 19,
    /// so sorting by this key gives a total order for them. Unlisted slots all share 99, so their
    /// relative order depends on the sort used.
    /// </summary>
    public static int RecommendedOrder(this AudioEffectSlot slot) => slot switch
    {
        // Dynamics first — tame peaks before harmonically rich processing
        AudioEffectSlot.Compressor => 0,

        // Saturation second — colour before any filtering so the filtered result stays in tune
        AudioEffectSlot.Saturation => 1,

        // Wide-band EQ — shape the fresh signal before subtractive filtering
        AudioEffectSlot.Equalizer => 2,

        // Graphic EQ — high-resolution tone fix before other filters
        AudioEffectSlot.GraphicEq => 3,

        // Sidekick — wideband energy shaping before narrow filters
        AudioEffectSlot.Sidekick => 4,

        // Wah (filter mode) — broad frequency sweep before fixed filters so level is unaffected
        AudioEffectSlot.Wah => 5,

        // Bitcrusher — destroy fidelity early so downstream effects work on the crushed signal
        AudioEffectSlot.Bitcrusher => 6,

        // Filters — tone shaping; placed after harmonics so filter results stay clean
        AudioEffectSlot.Tone => 7,
        AudioEffectSlot.Phaser => 8,
        AudioEffectSlot.Chorus => 9,
        AudioEffectSlot.Pitch => 10,
        AudioEffectSlot.Filter => 11,

        // Stereo width and panning — spatial changes, mono content
        AudioEffectSlot.StereoWidener => 12,
        AudioEffectSlot.AutoPan => 13,

        // Time-based effects — delay tails extend past note-off, so must come after pitch/gate
        AudioEffectSlot.Delay => 14,
        AudioEffectSlot.Reverb => 15,

        // Texture — synthetic surface character overlaid last so it lands on the final tonal signal
        AudioEffectSlot.Vinyl => 16,
        AudioEffectSlot.Scratch => 17,

        // Gate — silences the finished output clean
        AudioEffectSlot.Gate => 18,

        // Volume — always last: the final level decision after all processing
        AudioEffectSlot.Volume => 19,

        _ => 99 // Anything else sorts to the end by default
    };
}
