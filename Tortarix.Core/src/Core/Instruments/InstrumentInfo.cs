/*
 * Immutable description of one instrument: its identity, file path and format, catalogue metadata,
 * and an optional GM program number and drum kit, both null by default.
 */
namespace Tortarix.Core.Instruments;

public record InstrumentInfo(
    string Id,
    string Name,
    InstrumentFormatType FormatType,
    string InstrumentPath,
    GeneralMidiFamily MidiFamily,
    string Vendor,
    string Category,
    string License,
    Tier Tier,
    string Attribution,
    string Description,
    bool StarterKit,
    string[] Tags,
    int? GeneralMidiProgram = null,
    DrumKit? DrumKit = null
);
