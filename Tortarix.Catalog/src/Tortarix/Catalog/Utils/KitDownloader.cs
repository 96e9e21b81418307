using Tortarix.Catalog.Utils.Online;

namespace Tortarix.Catalog.Utils;

/// <summary>
/// Downloads every archive of a kit at once into a temporary folder, reporting the bytes received
/// across all of them, then extracts each into the target folder.
/// </summary>
public sealed class KitDownloader(IDownloadService downloads, IArchiveExtractor extractor) : IKitDownloader
{
    public async Task DownloadAndExtractAsync(IReadOnlyList<DownloadableFile> files, string targetDirectory,
        IProgress<KitDownloadProgress>? progress = null, CancellationToken ct = default)
    {
        var temp = Directory.CreateTempSubdirectory("tortarix-kit").FullName;
        try
        {
            long total = files.Sum(f => f.SizeBytes);
            var received = new long[files.Count];
            await Task.WhenAll(files.Select((file, i) => downloads.DownloadAsync(file.Url, Path.Combine(temp, $"{i}.zip"),
                new Progress(bytes =>
                {
                    Interlocked.Exchange(ref received[i], bytes);
                    progress?.Report(new KitDownloadProgress(received.Sum(), total));
                }), ct)));

            for (int i = 0; i < files.Count; i++)
                await extractor.ExtractAsync(Path.Combine(temp, $"{i}.zip"), files[i].PathWithinZip, targetDirectory, ct);
        }
        finally
        {
            Directory.Delete(temp, recursive: true);
        }
    }

    /// <summary>Reports on the thread that downloads, unlike Progress&lt;T&gt;, so the totals stay in order.</summary>
    private sealed class Progress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
