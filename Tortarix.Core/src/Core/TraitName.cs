namespace Tortarix.Core;

/// <summary>
/// Continuous aural parameters available to automation. Extensible — add new names without breaking callers.
/// An effect declares which subset it responds to.
/// </summary>
public enum TraitName
{
    /// <summary>
    /// Enum values take their declaration order, so insert new names at the end if the integer
    /// values are persisted or compared anywhere.
    /// </summary>
    Volume,
    /// <summary>
    /// Pan and Volume are the first two traits, and Mute sits above both in composer intent, so a
    /// muted instrument stays silent whatever Volume says.
    /// </summary>
    Pan,

    // Smooth blend between two ArticulationVariants on this instrument
    Expression,

    // Max probability of discrete note scatter events
    Blend,

    // Lowpass cutoff — how bright or muffled the instrument is
    Tone,

    // How aggressively Blend is suppressed on repeat triggers of the same note
    Tame,

    // Per-instrument mute toggle — sits above Volume/Pan in composer intent
    Mute,

    // Vibrato depth — subtle vibrato on top of recording, stacks with OpenMPT vibrato
    VibratoDepth,

    // Vibrato speed in Hz — tempo-relative when instrument has a ClockConfig
    VibratoSpeed,

    // Delay before vibrato onset
    VibratoOnsetDelay,

    // Fade-in time after onset delay before full vibrato depth reached
    VibratoOnsetFade,

    // Simulates stolen voices — higher = more voices spawned on concurrent triggers of the same note
    Voices,

    // Volume of the release-noise grain layer, independent of main instrument volume.
    // 1.0 = matches main layer; below = ghostly/quiet release tails; above = punchy/aggressive release attacks.
    ReleaseNoiseVolume,

    // Stereo width — 0.0 = mono (all channels panned to 0.0), 1.0 = full stereo (original pan preserved).
    StereoWidth,

    // Projected sustain mode: release droplets hug each triggering note until the paired note-off arrives.
    Sustain,

    // Pitch trail/slide intensity for projected grain motion.
    Portamento,

    // Length of the pitch trail in rendered seconds.
    PortamentoTime,

    // Composer-controlled send of this instrument into synth-side reverb.
    ReverbSend,

    // Composer-controlled send of this instrument into synth-side chorus.
    ChorusSend,

    // Per-instrument breath bed amount. Section presets can broadcast their own defaults.
    Breath,
}
