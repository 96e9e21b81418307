/*
 * Immutable record describing one plugin and whether it is an instrument.
 */
namespace Tortarix.Audio.Vst3;

public record PluginInfo(
    string Name,
    string Vendor,
    string Category,
    string Path,
    string Uid,
    bool IsInstrument);
