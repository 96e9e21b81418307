namespace Tortarix.Catalog.Utils;

/// <summary>
/// Extracts a single named entry from an archive to a destination directory.
/// </summary>
public interface IArchiveExtractor
{
    /// <summary>Extracts <paramref name="pathWithinZip"/> from <paramref name="archivePath"/> into <paramref name="destDir"/>.</summary>
    Task ExtractAsync(string archivePath, string pathWithinZip, string destDir, CancellationToken ct = default);
}
