namespace Tortarix.Sequencer.Model;

/// <summary>
/// The oscillator shape the voice rendition is built from.
/// </summary>
public enum VoiceCarrier
{
    /// <summary>Rich in every harmonic — the full classic vocoder band.</summary>
    Saw,

    /// <summary>A narrower band of mostly lower harmonics: the reed flavour.</summary>
    Pulse,

    /// <summary>Band-limited noise carrier.</summary>
    Noise,
}
