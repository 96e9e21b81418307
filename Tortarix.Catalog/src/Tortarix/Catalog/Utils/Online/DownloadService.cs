using System.Net.Http;
using Tortarix.Core;

namespace Tortarix.Catalog.Utils.Online;

// Streams a remote URL to disk via HttpClient so archives of any size download
// without loading the body into memory. ReadAsStreamAsync (not ReadAsByteArrayAsync)
// keeps memory bounded to one 80 KB buffer per read.
public sealed class DownloadService : IDownloadService
{
	private const int _BufferSize = 81920;
	private readonly HttpClient _http;

	public DownloadService(HttpClient http)
	{
		_http = http;
	}

	// The HttpResponseMessage and stream handles release on every exit path
	public async Task DownloadAsync(string url, string destPath, IProgress<long>? progress = null, CancellationToken ct = default)
	{
		// Debugger-only logging.
		if (System.Diagnostics.Debugger.IsAttached)
		{
			Logger.Info(Tortarix.Catalog.Utils.Online.Constants.Log._Downloading + url);
		}

		using HttpResponseMessage response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
		// Throws on a non-2xx status before any directory or file is touched, so a failed request
		// never creates an empty destination file.
		response.EnsureSuccessStatusCode();

		string? directory = Path.GetDirectoryName(destPath);
		if (!string.IsNullOrEmpty(directory))
		{
			// Skipped for a bare file name, whose directory part is empty.
			System.IO.Directory.CreateDirectory(directory);
		}

		await using Stream source = await response.Content.ReadAsStreamAsync(ct);
		// File.Create truncates an existing file, so a cancelled or failed copy leaves a partial
		// file behind.
		await using FileStream destination = File.Create(destPath);

		byte[] buffer = new byte[_BufferSize];
		long total = 0;
		int read;
		while ((read = await source.ReadAsync(buffer.AsMemory(0, _BufferSize), ct)) > 0)
		{
			await destination.WriteAsync(buffer.AsMemory(0, read), ct);
			total += read;
			// Reports the running total, not the chunk size: two full reads report 81920, then
			// 163840.
			progress?.Report(total);
		}
	}
}
