namespace Tortarix.Core.Instruments;

/// <summary>
/// Identifies the source format of an instrument definition.
/// </summary>
public enum InstrumentFormatType
{
    /// <summary>SFZ sample-set instrument.</summary>
    Sfz,
    /// <summary>VST3 third-party plugin instrument.</summary>
    Vst,
    /// <summary>KiwiSynth built-in analog-style synthesizer.</summary>
    Synth,
    /// <summary>KiwiPulse grain-based chunked instrument.</summary>
    Kiwipulse,
}
