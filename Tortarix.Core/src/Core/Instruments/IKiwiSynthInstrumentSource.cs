namespace Tortarix.Core.Instruments;

/// <summary>
/// Supplies the built-in KiwiSynth instrument catalog to <see cref="IInstrumentLibrary"/>.
/// </summary>
public interface IKiwiSynthInstrumentSource
{
    /// <summary>
    /// Returns all built-in KiwiSynth instruments exposed by the source.
    /// </summary>
    IReadOnlyList<InstrumentInfo> GetInstruments();
}
