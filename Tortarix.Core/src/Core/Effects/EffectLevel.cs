namespace Tortarix.Core.Effects;

/// <summary>
/// Where an effect application may be declared. Instrument effects run against a
/// single track during per-instrument expansion, using instrument-local trait names.
/// Section/piece effects run on the finished stereo composition and use broadcast
/// trait names: "gain", "pan", "tempo", "envelope", and "reverbSend".
/// </summary>
public enum EffectLevel
{
    /// <summary>
    /// Instrument effects use instrument-local trait names, while Section effects only see the
    /// broadcast names listed above.
    /// </summary>
    Instrument,
    Section,
}
