/*
 * Declares an asynchronous contract for downloading one URL to a local file path.
 */
namespace Tortarix.Catalog.Utils.Online;

public interface IDownloadService
{
    /// <summary>
    /// Progress reporting and cancellation are both optional; progress arrives as long values.
    /// </summary>
    Task DownloadAsync(string url,
                       string destPath,
                       IProgress<long>? progress = null,
                       CancellationToken ct = default);
}
