namespace Tortarix.Core.Instruments;

/// <summary>
/// Catalogue of available instruments.
/// </summary>
public interface IInstrumentLibrary
{
    /// <summary>
    /// GetAll and GetByFamily read the current catalogue; Rescan rebuilds it, so lists returned
    /// before a Rescan may be out of date.
    /// </summary>
    IReadOnlyList<InstrumentInfo> GetAll();
    IReadOnlyList<InstrumentInfo> GetByFamily(GeneralMidiFamily family);
    void Rescan();
}
