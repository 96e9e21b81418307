using App.ArticulationMapping;
using Catalog.Sync;
using Microsoft.Extensions.Options;
using Tortarix.Catalog.Profiles;
using Tortarix.Core;

namespace Tortarix.Catalog;

/// <summary>
/// Brings the local catalog caches up to date: the five profile lists, the pattern lists and the
/// genre files, then drops the profile store's lookup so it reads the new files.
/// </summary>
/// <remarks>
/// A sync that succeeded stamps the time in <c>{profiles}/last-sync</c>; the next one within
/// <see cref="MinimumInterval"/> is skipped, unless the genres folder is empty or the stamp was
/// invalidated.
/// </remarks>
public sealed class CatalogSyncService(HttpClient http, IOptions<CatalogOptions> options, ProfileStore profileStore)
{
    /// <summary>The genre list, under the catalog base address.</summary>
    internal const string GenresResource = "/genres";

    private static readonly TimeSpan MinimumInterval = TimeSpan.FromHours(1);

    private string TimestampPath => Path.Combine(options.Value.ResolvedProfilesPath, "last-sync");

    public async Task SyncAsync(CancellationToken ct = default)
    {
        var o = options.Value;
        bool hasGenres = Directory.Exists(o.ResolvedGenresPath) && Directory.EnumerateFiles(o.ResolvedGenresPath).Any();
        if (hasGenres && File.Exists(TimestampPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(TimestampPath) < MinimumInterval)
        {
            Logger.Info("[catalog] Synced less than an hour ago; sync skipped");
            return;
        }

        try
        {
            await new ProfileDownloader(http, options).DownloadAllAsync(ct);
            await new CatalogDownloader(http, o.Uri, o.ResolvedPatternsPath).DownloadAllAsync(ct);
            await new JsonCacheDownloader(http, o.Uri.TrimEnd('/') + GenresResource, o.ResolvedGenresPath).DownloadAsync(ct);
        }
        catch (Exception ex)
        {
            Logger.Error($"[catalog] Sync failed: {ex.Message}");
            throw;
        }
        finally
        {
            // Downloads that finished before a failure may have replaced their files.
            profileStore.InvalidateResolveCache();
        }

        Directory.CreateDirectory(o.ResolvedProfilesPath);
        await File.WriteAllTextAsync(TimestampPath, DateTime.UtcNow.ToString("O"), ct);
    }

    /// <summary>Makes the next <see cref="SyncAsync"/> run whatever the time of the last one.</summary>
    public void InvalidateTimestamp() => File.Delete(TimestampPath);
}
