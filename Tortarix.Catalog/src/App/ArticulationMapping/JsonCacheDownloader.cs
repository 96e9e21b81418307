using System.Text.Json;
using Tortarix.Core.Security;
using la;

namespace App.ArticulationMapping;

/// <summary>
/// Fetches a JSON array of entries from a server and stores each entry
/// encrypted on disk, one file per entry.
/// </summary>
internal sealed class JsonCacheDownloader
{
    private readonly string _serverUrl;
    private readonly string _outputDir;
    private readonly HttpClient _http;

    public JsonCacheDownloader(HttpClient http, string serverUrl, string outputDir)
    {
        _http = http;
        _serverUrl = serverUrl;
        _outputDir = outputDir;
    }

    public async Task DownloadAsync(CancellationToken ct = default)
    {
        // Step 1: fetch the list of entries from the server.
        var listResponse = await _http.GetStringAsync(_serverUrl, ct);
        using var doc = JsonDocument.Parse(listResponse);
        // A root that is not an array ends the run before the output folder is created.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return;

        Directory.CreateDirectory(_outputDir);

        // Step 2: persist each entry's full document.
        foreach (var entry in doc.RootElement.EnumerateArray())
        {
            // A missing or null id falls back to the default name, so several such entries
            // overwrite the same file and only the last is kept.
            var id = entry.TryGetProperty(Defaults.PropId(), out var idElem)
                ? idElem.GetString() ?? Defaults.DefaultPublisherName() : Defaults.DefaultPublisherName();
            var fileName = Sanitize(id) + Defaults.JsonExtension();
            var outputPath = Path.Combine(_outputDir, fileName);

            // The entry is stored as its exact JSON text, not re-serialized.
            var canonical = entry.GetRawText();
            await CacheProtection.WriteEncryptedAsync(outputPath, canonical, ct);
        }
    }

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = new char[value.Length];
        for (var i = 0; i < value.Length; i++)
        {
            // Each invalid character becomes one '_', so the name keeps its length; "a/b:c"
            // becomes "a_b_c". Distinct ids can then map to the same file.
            chars[i] = Array.IndexOf(invalid, value[i]) < 0 ? value[i] : '_';
        }
        return new string(chars);
    }
}
