using Tortarix.Sequencer.Model;
using Tortarix.Theory.Guitar;

namespace Tortarix.Sequencer.Guitar;

/// <summary>
///     Per-guitar-track configuration: strum settings, fret noise, wah and preferred voicing.
/// </summary>
public sealed class GuitarTrackConfig : ITrackConfig
{
    /// <summary>
    ///     When true, tiny "fret noise" clips are emitted between notes with large melodic
    ///     intervals to simulate finger sliding on real guitar.
    /// </summary>
    public bool FretNoiseEnabled { get; set; }

    /// <summary>
    ///     Vertical shift in octaves applied to the generated notes. Positive = up,
    ///     negative = down.
    /// </summary>
    public int OctaveOffset { get; set; }

    /// <summary>
    ///     Preferred voicing strategy for chord realization.
    /// </summary>
    public VoicingStyle PreferredVoicing { get; set; }

    /// <summary>
    ///     Spread between consecutive strum hits in MIDI ticks, kept separate from per-step
    ///     <see cref="StrumStep.StrumSpeed" />, which scales it. Defaults to 6 ticks.
    /// </summary>
    public int StrumFanOutTicks { get; set; } = 6;

    /// <summary>
    ///     Per-track strum pattern applied when a slot has no per-section override.
    /// </summary>
    public StrumPattern StrumPattern { get; set; } = null!;

    /// <summary>
    ///     When true, the wah effect is automated by the engine. Default off — wah
    ///     automation is opt-in.
    /// </summary>
    public bool WahEnabled { get; set; }

    /// <summary>
    ///     Techniques that trigger the wah automation.
    /// </summary>
    public WahTriggerTechniques WahTriggers { get; set; }
}
