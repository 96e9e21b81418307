using System.IO.Compression;

namespace Tortarix.Catalog.Utils;

/// <summary>
/// Extracts from zip archives. An entry path ending in '/' names a folder: every file under it is
/// extracted, keeping the layout below the folder. Otherwise the one named file is extracted.
/// </summary>
public sealed class ArchiveExtractor : IArchiveExtractor
{
    public async Task ExtractAsync(string archivePath, string pathWithinZip, string destDir, CancellationToken ct = default)
    {
        await using var zip = await ZipFile.OpenReadAsync(archivePath, ct);
        var entries = pathWithinZip.EndsWith('/')
            ? zip.Entries.Where(e => e.FullName.StartsWith(pathWithinZip, StringComparison.Ordinal) && !e.FullName.EndsWith('/'))
                .Select(e => (Entry: e, Path: e.FullName[pathWithinZip.Length..])).ToList()
            : zip.Entries.Where(e => e.FullName == pathWithinZip).Select(e => (Entry: e, Path: e.Name)).ToList();
        if (entries.Count == 0)
            throw new InvalidDataException($"'{pathWithinZip}' is not in {Path.GetFileName(archivePath)}.");

        foreach (var (entry, path) in entries)
        {
            var target = Path.Combine(destDir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await entry.ExtractToFileAsync(target, overwrite: true, ct);
        }
    }
}
