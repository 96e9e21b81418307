namespace Tortarix.Catalog.Utils;

/// <summary>An archive to download and the entry (a file, or a folder ending in '/') to extract from it.</summary>
public sealed record DownloadableFile(string Url, string PathWithinZip, long SizeBytes);

/// <summary>Bytes received so far across all files of a download, and the bytes expected in all.</summary>
public readonly record struct KitDownloadProgress(long BytesReceived, long TotalBytes);
