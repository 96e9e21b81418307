using System.Text.Json;
using Microsoft.Extensions.Options;
using Tortarix.Catalog.Instruments.DTO;
using Tortarix.Core;
using Tortarix.Core.Instruments;

namespace Tortarix.Catalog.Instruments;

/// <summary>
/// The built-in synth's instruments and the packages installed under the instruments folder (each
/// a folder with the catalog entry <see cref="PackageManager.ManifestFileName"/>; an SFZ package is
/// played from the first .sfz file in it). The folder is read from the options on each rescan.
/// </summary>
public sealed class InstrumentLibrary : IInstrumentLibrary
{
    private readonly IOptions<CatalogOptions> _options;
    private readonly IKiwiSynthInstrumentSource _synth;
    private IReadOnlyList<InstrumentInfo> _instruments = [];

    public InstrumentLibrary(IOptions<CatalogOptions> options, IKiwiSynthInstrumentSource synth)
    {
        _options = options;
        _synth = synth;
        Rescan();
    }

    public IReadOnlyList<InstrumentInfo> GetAll() => _instruments;

    public IReadOnlyList<InstrumentInfo> GetByFamily(GeneralMidiFamily family) => _instruments.Where(i => i.MidiFamily == family).ToList();

    public void Rescan()
    {
        var folder = _options.Value.InstrumentsPath;
        var installed = Directory.Exists(folder)
            ? Directory.EnumerateDirectories(folder).Select(Installed).OfType<InstrumentInfo>()
            : [];
        _instruments = [.. _synth.GetInstruments(), .. installed];
    }

    private static InstrumentInfo? Installed(string folder)
    {
        var manifest = Path.Combine(folder, PackageManager.ManifestFileName);
        if (!File.Exists(manifest)) return null;
        try
        {
            var entry = JsonSerializer.Deserialize<CatalogInstrumentDTO>(File.ReadAllText(manifest), CatalogSerializer.Options)!;
            var path = entry.FormatType == InstrumentFormatType.Sfz
                ? Directory.EnumerateFiles(folder, "*.sfz", SearchOption.AllDirectories).Order().FirstOrDefault() ?? folder
                : folder;
            return new InstrumentInfo(entry.Id, entry.Name, entry.FormatType, path, entry.MidiFamily, entry.Vendor,
                entry.Category, entry.License, entry.Tier, entry.Attribution, entry.Description, StarterKit: false, Tags: []);
        }
        catch (JsonException ex)
        {
            Logger.Warn($"[instruments] Skipped {folder}: {ex.Message}");
            return null;
        }
    }
}
