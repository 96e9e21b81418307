using System.Net.Http;

namespace Tortarix.Catalog.Utils;

/// <summary>
/// Downloads one or more files in parallel and extracts them into <c>targetDirectory</c>.
/// </summary>
public interface IKitDownloader
{
    /// <summary>Downloads and extracts all files in <paramref name="files"/> into <paramref name="targetDirectory"/> concurrently.</summary>
    /// <param name="progress">Reports download progress across every file.</param>
    Task DownloadAndExtractAsync(IReadOnlyList<DownloadableFile> files,
                                 string targetDirectory,
                                 IProgress<KitDownloadProgress>? progress = null,
                                 CancellationToken ct = default);
}
