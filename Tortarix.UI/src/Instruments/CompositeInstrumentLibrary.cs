using Tortarix.Audio.Vst3;
using Tortarix.Catalog.Instruments;
using Tortarix.Core;
using Tortarix.Core.Instruments;

namespace Tortarix.UI.Instruments;

/// <summary>
/// The installed instruments and the scanned VST3 instrument plug-ins behind one library. A
/// rescan reads the instruments folder again; the plug-ins change when they are scanned, and a
/// listed plug-in that a running scan has just dropped is left out.
/// </summary>
public sealed class CompositeInstrumentLibrary(InstrumentLibrary installed, Vst3InstrumentProvider vst3) : IInstrumentLibrary
{
    public IReadOnlyList<InstrumentInfo> GetAll() =>
    [
        .. installed.GetAll(),
        .. vst3.AvailableInstruments.Select(a => (a.InstrumentId, Plugin: vst3.GetInfo(a.InstrumentId))).Where(p => p.Plugin != null).Select(p =>
            new InstrumentInfo(p.InstrumentId, p.Plugin!.Name, InstrumentFormatType.Vst, p.Plugin.Path, GeneralMidiFamily.Unknown,
                p.Plugin.Vendor, p.Plugin.Category, "", Tier.Linked, "", "", StarterKit: false, Tags: [])),
    ];

    public IReadOnlyList<InstrumentInfo> GetByFamily(GeneralMidiFamily family) => GetAll().Where(i => i.MidiFamily == family).ToList();

    public void Rescan() => installed.Rescan();
}
