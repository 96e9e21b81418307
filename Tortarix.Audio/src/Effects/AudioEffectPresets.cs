/*
 * Holds a fixed table of named starting presets for each audio effect slot. GetPresets switches on
 * the slot and returns that slot's list. Tone, Volume and any slot not listed get an empty list.
 * AudioEffectService looks up a stored preset name in this list by exact match. It then sends the
 * matching entry's NativePresetId to the native engine as parameter field 1 of that slot. Each
 * call builds fresh arrays for the listed slots, so changing a returned list or macro array does
 * not affect later calls.
 */
using System;
using System.Collections.Generic;
using Tortarix.Core.Effects;

namespace Tortarix.Audio.Effects;

// Hardcoded example presets per effect. Macro values are starting points per preset, in [0, 1].
public static class AudioEffectPresets
{
    /// <summary>
    /// One preset entry. NativePresetId is the number sent to the engine, not a list position,
    /// although in every list here the ids run 0, 1, 2 and so on in listed order (Reverb "Cave" is
    /// 5, for example). DefaultMacros holds one value in [0, 1] per macro. Its length differs by
    /// slot (Stereo Widener 1, Reverb 10, Sidekick 7) but is the same for every preset of one slot.
    /// Record equality compares the array by reference, so two entries with equal macro values
    /// still compare unequal.
    /// </summary>
    public record PresetInfo(string Name, int NativePresetId, float[] DefaultMacros);

    /// <summary>
    /// Names are unique within a slot but repeat across slots: "Tape" is under Delay and
    /// Saturation, "Subtle" under Chorus, Phaser, Stereo Widener and Wah, and "Glitch" and
    /// "Telephone" each appear twice. A name only identifies a preset together with its slot. The
    /// service stops at the first match, so a name repeated within one slot would only ever reach
    /// the earlier entry. For empty results the caller finds no match and sends no preset id.
    /// Worked example: slot Delay with name "Echo" yields NativePresetId 1, which the service
    /// writes to index (int)Delay * 16 + 1.
    /// </summary>
    public static IReadOnlyList<PresetInfo> GetPresets(AudioEffectSlot slot) => slot switch
    {
        AudioEffectSlot.Compressor => new[]
        {
            new PresetInfo("Tight", 0, new[] { 0.6f, 0f, 0.04f, 0.063f, 0.125f }),
            new PresetInfo("Punchy", 1, new[] { 0.5f, 0.5f, 0.293f, 0.271f, 0.125f }),
            new PresetInfo("Glued", 2, new[] { 0.35f, 1f, 0.192f, 0.583f, 0.125f }),
            new PresetInfo("Transparent", 3, new[] { 0.2f, 0f, 0.04f, 0.063f, 0.125f }),
        },
        // No presets for Tone.
        AudioEffectSlot.Tone => Array.Empty<PresetInfo>(),
        AudioEffectSlot.Chorus => new[]
        {
            new PresetInfo("Subtle", 0, new[] { 0.15f, 0.3f }),
            new PresetInfo("Lush", 1, new[] { 0.5f, 0.6f }),
            new PresetInfo("Ensemble", 2, new[] { 0.7f, 0.5f }),
            new PresetInfo("Vintage", 3, new[] { 0.4f, 0.45f }),
        },
        AudioEffectSlot.Delay => new[]
        {
            new PresetInfo("Slap", 0, new[] { 0.05f, 0.1f, 0.4f }),
            new PresetInfo("Echo", 1, new[] { 0.35f, 0.4f, 0.35f }),
            new PresetInfo("Long Echo", 2, new[] { 0.45f, 0.5f, 0.3f }),
            new PresetInfo("Tape", 3, new[] { 0.3f, 0.35f, 0.4f }),
        },
        AudioEffectSlot.Reverb => new[]
        {
            new PresetInfo("Bedroom", 0, new[] { 0.2f, 0.25f, 0.12f, 0f, 0.5f, 0.25f, 0.3f, 0.4f, 0f, 0f }),
            new PresetInfo("Studio", 1, new[] { 0.35f, 0.3f, 0.2f, 0.05f, 0.35f, 0.4f, 0.35f, 0.5f, 0.1f, 0f }),
            new PresetInfo("Hall", 2, new[] { 0.6f, 0.35f, 0.4f, 0.12f, 0.45f, 0.5f, 0.25f, 0.7f, 0.1f, 0f }),
            new PresetInfo("Cathedral", 3, new[] { 0.85f, 0.4f, 0.65f, 0.2f, 0.55f, 0.6f, 0.2f, 0.8f, 0f, 0f }),
            new PresetInfo("Plate", 4, new[] { 0.5f, 0.35f, 0.35f, 0f, 0.15f, 0.7f, 0.15f, 0.9f, 0f, 0f }),
            new PresetInfo("Cave", 5, new[] { 0.95f, 0.45f, 0.8f, 0.25f, 0.75f, 0.45f, 0.1f, 0.7f, 0f, 0f }),
        },
        AudioEffectSlot.Saturation => new[]
        {
            new PresetInfo("Warm", 0, new[] { 0.2f, 0.5f }),
            new PresetInfo("Crunch", 1, new[] { 0.55f, 0.6f }),
            new PresetInfo("Fuzz", 2, new[] { 0.8f, 0.7f }),
            new PresetInfo("Tape", 3, new[] { 0.35f, 0.45f }),
        },
        AudioEffectSlot.Bitcrusher => new[]
        {
            new PresetInfo("Retro Console", 0, new[] { 0.3f, 0.5f }),
            new PresetInfo("Lo-Fi Radio", 1, new[] { 0.5f, 0.4f }),
            new PresetInfo("Glitch", 2, new[] { 0.8f, 0.6f }),
            new PresetInfo("Telephone", 3, new[] { 0.6f, 0.5f }),
        },
        AudioEffectSlot.Phaser => new[]
        {
            new PresetInfo("Slow Sweep", 0, new[] { 0.15f, 0.5f, 0.5f }),
            new PresetInfo("Fast Jet", 1, new[] { 0.7f, 0.7f, 0.5f }),
            new PresetInfo("Subtle", 2, new[] { 0.2f, 0.3f, 0.35f }),
            new PresetInfo("Deep", 3, new[] { 0.3f, 0.8f, 0.6f }),
        },
        AudioEffectSlot.AutoPan => new[]
        {
            new PresetInfo("Gentle Sway", 0, new[] { 0.15f, 0.4f }),
            new PresetInfo("Fast Tremolo", 1, new[] { 0.7f, 0.8f }),
            new PresetInfo("Wide Sweep", 2, new[] { 0.3f, 0.9f }),
        },
        AudioEffectSlot.StereoWidener => new[]
        {
            new PresetInfo("Subtle", 0, new[] { 0.3f }),
            new PresetInfo("Wide", 1, new[] { 0.75f }),
            new PresetInfo("Mono", 2, new[] { 0.0f }),
        },
        AudioEffectSlot.Vinyl => new[]
        {
            new PresetInfo("Dusty Record", 0, new[] { 0.5f, 0.2f, 0.4f }),
            new PresetInfo("Old Radio", 1, new[] { 0.3f, 0.5f, 0.6f }),
            new PresetInfo("Tape Deck", 2, new[] { 0.1f, 0.15f, 0.5f }),
            new PresetInfo("Gramophone", 3, new[] { 0.7f, 0.4f, 0.7f }),
        },
        AudioEffectSlot.Gate => new[]
        {
            new PresetInfo("House Chop", 0, new[] { 0.4f, 0.8f, 0.7f }),
            new PresetInfo("Half-Time Pulse", 1, new[] { 0.2f, 0.7f, 0.6f }),
            new PresetInfo("Trance Gate", 2, new[] { 0.6f, 1.0f, 0.8f }),
            new PresetInfo("Glitch", 3, new[] { 0.8f, 0.9f, 0.7f }),
        },
        // No presets for Volume.
        AudioEffectSlot.Volume => Array.Empty<PresetInfo>(),
        AudioEffectSlot.Scratch => new[]
        {
            new PresetInfo("Baby", 0, new[] { 0.5f, 0f, 0f, 0.6f, 0.6666667f }),
            new PresetInfo("Transformer Cuts", 1, new[] { 1f, 0f, 0.6666667f, 0.8f, 1f }),
            new PresetInfo("Wild Scribble", 2, new[] { 1f, 0.5f, 1f, 1f, 0.33333334f }),
        },
        AudioEffectSlot.Pitch => new[]
        {
            new PresetInfo("Octave Up", 0, new[] { 1f, 0.5f, 1f }),
            new PresetInfo("Octave Down", 1, new[] { 0f, 0.5f, 1f }),
            new PresetInfo("Fifth Up", 2, new[] { 0.792f, 0.5f, 1f }),
            new PresetInfo("Detune", 3, new[] { 0.5f, 0.6f, 0.5f }),
        },
        AudioEffectSlot.Filter => new[]
        {
            new PresetInfo("Dark", 0, new[] { 0.3f, 0.1f, 1f, 0f }),
            new PresetInfo("Telephone", 1, new[] { 0.55f, 0.6f, 1f, 0f }),
            new PresetInfo("Sweep", 2, new[] { 0.5f, 0.35f, 1f, 0f }),
            new PresetInfo("Resonant", 3, new[] { 0.6f, 0.8f, 1f, 0f }),
            new PresetInfo("High-Pass", 4, new[] { 0.33f, 0.2f, 1f, 0.5f }),
            new PresetInfo("Band-Pass", 5, new[] { 0.5f, 0.4f, 1f, 1f }),
        },
        AudioEffectSlot.Wah => new[]
        {
            new PresetInfo("Boomerang", 0, new[] { 0.15f, 0.7f, 0.85f }),
            new PresetInfo("Funky", 1, new[] { 0.5f, 0.8f, 0.9f }),
            new PresetInfo("Subtle", 2, new[] { 0.1f, 0.4f, 0.6f }),
            new PresetInfo("Cry Baby", 3, new[] { 0.4f, 1f, 1f }),
        },
        AudioEffectSlot.Sidekick => new[]
        {
            new PresetInfo("Quarter Pulse", 0, new[] { 0f, 0.2f, 0.7f, 0f, 0.4f, 0.8f, 1f }),
            new PresetInfo("Eighth Pulse", 1, new[] { 0.16666667f, 0.4f, 0.7f, 0f, 0.4f, 0.8f, 1f }),
            new PresetInfo("Off-Beat Push", 2, new[] { 0.33333334f, 0.2f, 0.6f, 0f, 0.4f, 0.8f, 1f }),
            new PresetInfo("Long Tail", 3, new[] { 0.5f, 0f, 0.7f, 0f, 0.4f, 0.8f, 1f }),
            new PresetInfo("Sine Wobble", 4, new[] { 0.6666667f, 0.2f, 0.6f, 0f, 0.4f, 0.8f, 1f }),
            new PresetInfo("Reverse Hit", 5, new[] { 0.8333333f, 0.4f, 0.6f, 0f, 0.4f, 0.8f, 1f }),
            new PresetInfo("Custom", 6, new[] { 1f, 0.2f, 0.7f, 0f, 0.4f, 0.8f, 1f }),
        },
        _ => Array.Empty<PresetInfo>(),
    };
}
