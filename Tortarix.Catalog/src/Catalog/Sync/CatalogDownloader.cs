/*
 * Fetches eleven JSON catalog resources in parallel and caches each one, encrypted, in its own
 * folder under the cache root. Each download is parsed into an array of its model type only to
 * confirm it has at least one entry, and the original JSON text is what gets written.
 */
using System.Text.Json;
using App.ArticulationMapping;
using Tortarix.Catalog;
using Tortarix.Core.Security;
using la;

namespace Catalog.Sync;

internal sealed class CatalogDownloader(HttpClient httpClient, string baseUrl, string cacheRoot)
{
    /// <summary>
    /// Trailing slashes are stripped once so the joined request URL has no doubled separator.
    /// </summary>
    private readonly string baseUrl = baseUrl.TrimEnd('/');

    public async Task DownloadAllAsync(CancellationToken ct = default)
    {
        // All downloads start together, and if any fails the returned task faults while the others
        // keep running.
        await Task.WhenAll(
        [
            this.DownloadItemAsync<DrumPatternModel>(Defaults.Dl(), Defaults.Bo(), ct),
            this.DownloadItemAsync<Progression>(Defaults.DM(), Defaults.r(), ct),
            this.DownloadItemAsync<Pattern>(Defaults.Dm(), Defaults.BN(), ct),
            this.DownloadItemAsync<Chord>(Defaults.DN(), Defaults.BO(), ct),
            this.DownloadItemAsync<Section>(Defaults.Dn(), Defaults.BR(), ct),
            this.DownloadItemAsync<App.ArticulationMapping.Pattern>(Defaults.DO(), Defaults.BQ(), ct),
            this.DownloadItemAsync<TuneProfile>(Defaults.Do(), Defaults.Br(), ct),
            this.DownloadItemAsync<Groove>(Defaults.DP(), Defaults.Bq(), ct),
            this.DownloadItemAsync<Song>(Defaults.Dp(), Defaults.Bp(), ct),
            this.DownloadItemAsync<Preset>(Defaults.DQ(), Defaults.BP(), ct),
            this.DownloadItemAsync<Composition>(Defaults.Dq(), Defaults.Bn(), ct),
        ]);
    }

    private async Task DownloadItemAsync<T>(string resource, string folder, CancellationToken ct)
        where T : class
    {
        string json = await httpClient.GetStringAsync(this.baseUrl + Defaults.Df() + resource, ct);
        T[]? items = JsonSerializer.Deserialize<T[]>(json, CatalogSerializer.Options);
        // A JSON null or an empty array skips the write and leaves any earlier cache file in
        // place.
        if (items is null || items.Length == 0)
        {
            return;
        }

        string dir = Path.Combine(cacheRoot, folder);
        Directory.CreateDirectory(dir);
        await CacheProtection.WriteEncryptedAsync(Path.Combine(dir, Defaults.U()), json, ct);
    }
}
