using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Tortarix.Core;
using Tortarix.Core.Instruments;

namespace Tortarix.UI.Studio.Startup;

/// <summary>An instrument with the plug-in state it last had in a saved project.</summary>
public sealed record RecentInstrument(
    string InstrumentId,
    string DisplayName,
    [property: JsonConverter(typeof(JsonStringEnumConverter<InstrumentFormatType>))] InstrumentFormatType FormatType,
    byte[] CompressedState);

/// <summary>
/// The instruments whose state was saved most recently, newest first, for the instrument
/// navigator's "Recent" column. The state is stored deflate-compressed.
/// </summary>
public static class RecentInstrumentStore
{
    private const int MaxRecent = 12;

    // The file name is this port's choice.
    private static string FilePath => Path.Combine(AppPaths.LocalAppData, "recent-instruments.json");

    public static List<RecentInstrument> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<RecentInstrument>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Records the instrument with its state, replacing an older entry of the same id and program.</summary>
    public static void Push(InstrumentInfo info, byte[] state, string? programName)
    {
        var displayName = string.IsNullOrEmpty(programName) ? info.Name : $"{info.Name} — {programName}";
        var entry = new RecentInstrument(info.Id, displayName, info.FormatType, Compress(state));
        var list = Load()
            .Where(r => !(r.InstrumentId == entry.InstrumentId && r.DisplayName == entry.DisplayName))
            .Prepend(entry)
            .Take(MaxRecent)
            .ToList();
        try
        {
            Directory.CreateDirectory(AppPaths.LocalAppData);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn($"Recent instruments could not be saved: {ex.Message}");
        }
    }

    public static byte[] DecompressState(RecentInstrument recent)
    {
        using var input = new DeflateStream(new MemoryStream(recent.CompressedState), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    private static byte[] Compress(byte[] state)
    {
        using var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal))
            deflate.Write(state);
        return output.ToArray();
    }
}
