using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Tortarix.Catalog.Instruments.DTO;
using Tortarix.Catalog.Instruments.Models;
using Tortarix.Catalog.Utils;

namespace Tortarix.Catalog.Instruments;

/// <summary>
/// The catalog's instrument packages: the list comes from <c>{Catalog:Uri}/instruments</c>; a
/// package installs into <c>{InstrumentsPath}/{id}/</c>, with its catalog entry written beside its
/// files as <see cref="ManifestFileName"/> (what <see cref="InstrumentLibrary"/> reads). A package
/// is assembled in a folder of its own and moved into place only when complete, so a failed
/// install leaves the instruments folder as it was.
/// </summary>
public sealed class PackageManager(HttpClient http, IOptions<CatalogOptions> options, IKitDownloader downloader) : IPackageManager
{
    public const string ManifestFileName = "instrument.json";

    private string BaseUri => options.Value.Uri.TrimEnd('/');

    public async Task<IReadOnlyList<CatalogInstrumentDTO>> GetCatalogAsync(CancellationToken ct = default) =>
        await http.GetFromJsonAsync<CatalogInstrumentDTO[]>(BaseUri + "/instruments", CatalogSerializer.Options, ct) ?? [];

    public async Task InstallAsync(PendingPackage package, IProgress<KitDownloadProgress>? progress = null, CancellationToken ct = default)
    {
        var instrument = package.Instrument;
        var target = Path.Combine(options.Value.InstrumentsPath, string.Join("_", instrument.Id.Split(Path.GetInvalidFileNameChars())));
        var staging = target + ".installing";
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        try
        {
            // File URLs may be given relative to the catalog.
            var files = instrument.Files
                .Select(f => Uri.IsWellFormedUriString(f.Url, UriKind.Absolute) ? f : f with { Url = BaseUri + "/" + f.Url })
                .ToList();
            await downloader.DownloadAndExtractAsync(files, staging, progress, ct);
            await File.WriteAllTextAsync(Path.Combine(staging, ManifestFileName), JsonSerializer.Serialize(instrument, CatalogSerializer.Options), ct);

            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            Directory.Move(staging, target);
        }
        catch
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            throw;
        }
    }
}
