// Stand-in for the catalog server, which cannot be had here. It serves the starter content of
// stubs/catalog-data over plain HTTP/1.1 on 127.0.0.1 (profile, pattern and genre lists, the
// instrument list, package zips built from folders, articulation maps) and answers the MIDI
// generation calls by deriving notes from each request (MidiGenerator). Requests are parsed by
// hand, because the client's key header carries bytes that ready-made servers refuse; no key is
// checked.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tortarix.CatalogServer;

public sealed class CatalogStandIn : IDisposable
{
    /// <summary>The path segment the catalog lives under; Catalog:Uri is http://127.0.0.1:{port}/c.</summary>
    public const string BasePath = "/c";

    /// <summary>The list resources (the client's resource keys) and the data files that answer them.</summary>
    private static readonly Dictionary<string, string> Lists = new()
    {
        ["DJ"] = "profiles/harmony.json", ["Dj"] = "profiles/melody.json", ["DK"] = "profiles/rhythm.json",
        ["Dk"] = "profiles/bass.json", ["DL"] = "profiles/chord.json",
        ["Dl"] = "patterns/drums.json", ["DM"] = "patterns/bass.json", ["Dm"] = "patterns/arpeggio.json",
        ["DN"] = "patterns/progressions.json", ["Dn"] = "patterns/strum.json", ["DO"] = "patterns/piano.json",
        ["Do"] = "patterns/wind.json", ["DP"] = "patterns/bowing.json", ["Dp"] = "patterns/organ.json",
        ["DQ"] = "patterns/effects.json", ["Dq"] = "patterns/arrangements.json",
    };

    private readonly string _data;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<string, byte[]> _packages = [];

    public CatalogStandIn(string dataFolder, int port = 0)
    {
        _data = dataFolder;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptAsync);
    }

    public int Port { get; }

    public string BaseUri => $"http://127.0.0.1:{Port}{BasePath}";

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>Answers the requests of one connection, which the client may reuse, until it closes.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var pending = new List<byte>();
        var chunk = new byte[8192];
        try
        {
            while (true)
            {
                int headerEnd;
                while ((headerEnd = IndexOfHeaderEnd(pending)) < 0)
                {
                    int read = await stream.ReadAsync(chunk, _stop.Token);
                    if (read == 0) return;
                    pending.AddRange(chunk.AsSpan(0, read));
                }
                var head = Encoding.Latin1.GetString(pending.GetRange(0, headerEnd).ToArray()).Split("\r\n");
                pending.RemoveRange(0, headerEnd + 4);
                var requestLine = head[0].Split(' ');
                var headers = head.Skip(1).Select(h => h.Split(':', 2)).Where(h => h.Length == 2)
                    .ToDictionary(h => h[0].Trim().ToLowerInvariant(), h => h[1].Trim(), StringComparer.Ordinal);
                int length = headers.TryGetValue("content-length", out var l) ? int.Parse(l) : 0;
                while (pending.Count < length)
                {
                    int read = await stream.ReadAsync(chunk, _stop.Token);
                    if (read == 0) return;
                    pending.AddRange(chunk.AsSpan(0, read));
                }
                var body = pending.GetRange(0, length).ToArray();
                pending.RemoveRange(0, length);

                var (status, content) = Answer(requestLine[0], requestLine[1], body);
                var header = $"HTTP/1.1 {(int)status} {status}\r\nContent-Type: application/{(content.Type == "zip" ? "zip" : "json; charset=utf-8")}\r\nContent-Length: {content.Bytes.Length}\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(header), _stop.Token);
                await stream.WriteAsync(content.Bytes, _stop.Token);
                if (headers.GetValueOrDefault("connection")?.Equals("close", StringComparison.OrdinalIgnoreCase) == true) return;
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException or ObjectDisposedException)
        {
            // The client went away or the stand-in is stopping.
        }
    }

    private static int IndexOfHeaderEnd(List<byte> bytes)
    {
        for (int i = 0; i + 3 < bytes.Count; i++)
            if (bytes[i] == '\r' && bytes[i + 1] == '\n' && bytes[i + 2] == '\r' && bytes[i + 3] == '\n') return i;
        return -1;
    }

    private (HttpStatusCode, (string Type, byte[] Bytes)) Answer(string method, string target, byte[] body)
    {
        string path = Uri.UnescapeDataString(target.Split('?')[0]);
        if (!path.StartsWith(BasePath, StringComparison.Ordinal)) return NotFound;
        path = path[BasePath.Length..];
        try
        {
            if (method == "POST" && path.StartsWith("/generate/", StringComparison.Ordinal))
                return Json(MidiGenerator.Answer(path["/generate/".Length..], JsonNode.Parse(body)!.AsObject()));
            if (method != "GET") return NotFound;
            if (path.StartsWith("Df", StringComparison.Ordinal) && Lists.TryGetValue(path[2..], out var list))
                return File.Exists(Data(list)) ? Json(File.ReadAllText(Data(list))) : Json("[]");
            if (path == "/genres") return Json(File.ReadAllText(Data("genres.json")));
            if (path == "/instruments") return Json(InstrumentList());
            if (path.StartsWith("/articulationmaps/", StringComparison.Ordinal))
            {
                var file = Data("articulationmaps", Sanitize(path["/articulationmaps/".Length..]) + ".json");
                return File.Exists(file) ? Json(File.ReadAllText(file)) : NotFound;
            }
            if (path.StartsWith("/packages/", StringComparison.Ordinal) && path.EndsWith(".zip", StringComparison.Ordinal)
                && Package(path["/packages/".Length..^".zip".Length]) is { } zip)
                return (HttpStatusCode.OK, ("zip", zip));
            return NotFound;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidDataException or KeyNotFoundException or NullReferenceException)
        {
            return (HttpStatusCode.BadRequest, ("json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = ex.Message }))));
        }
    }

    private static readonly (HttpStatusCode, (string, byte[])) NotFound = (HttpStatusCode.NotFound, ("json", "{}"u8.ToArray()));

    private static (HttpStatusCode, (string, byte[])) Json(string text) => (HttpStatusCode.OK, ("json", Encoding.UTF8.GetBytes(text)));

    private string Data(params string[] parts) => Path.Combine([_data, .. parts]);

    private static string Sanitize(string name) => string.Join("_", name.Split(Path.GetInvalidFileNameChars()));

    /// <summary>The instrument list with each package's zip size filled in (bytes, and megabytes in all).</summary>
    private string InstrumentList()
    {
        var instruments = JsonNode.Parse(File.ReadAllText(Data("instruments.json")))!.AsArray();
        foreach (var instrument in instruments.Select(i => i!.AsObject()))
        {
            long total = 0;
            foreach (var file in instrument["files"]?.AsArray().Select(f => f!.AsObject()) ?? [])
            {
                var url = (string)file["url"]!;
                if (url.StartsWith("packages/", StringComparison.Ordinal) && Package(url["packages/".Length..^".zip".Length]) is { } zip)
                    file["sizeBytes"] = zip.LongLength;
                total += (long?)file["sizeBytes"] ?? 0;
            }
            instrument["packageSize"] = total / (1024.0 * 1024.0);
        }
        return instruments.ToJsonString();
    }

    /// <summary>A zip of packages/{id}/, with the folder itself as the top entry; null when there is no such folder.</summary>
    private byte[]? Package(string id)
    {
        var folder = Data("packages", Sanitize(id));
        if (!Directory.Exists(folder)) return null;
        lock (_packages)
        {
            if (!_packages.TryGetValue(id, out var zip))
            {
                using var buffer = new MemoryStream();
                ZipFile.CreateFromDirectory(folder, buffer, CompressionLevel.Optimal, includeBaseDirectory: true);
                _packages[id] = zip = buffer.ToArray();
            }
            return zip;
        }
    }
}
