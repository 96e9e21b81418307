using System.Text.Json;
using Tortarix.Core;

namespace Tortarix.UI.Studio.Startup;

/// <summary>A project the startup dialog lists under "Recent Projects".</summary>
internal sealed class RecentProjectEntry
{
    public RecentProjectEntry(string fullPath)
    {
        FullPath = fullPath;
        Name = Path.GetFileNameWithoutExtension(fullPath);
        Directory = Path.GetDirectoryName(fullPath) ?? "";
        LastModifiedText = File.GetLastWriteTime(fullPath).ToString("g");
    }

    public string FullPath { get; }
    public string Name { get; }
    public string Directory { get; }
    public string LastModifiedText { get; }
}

/// <summary>
/// The recently opened or saved projects, newest first. Kept like the SFZ recent list: only the
/// paths are stored, and files that no longer exist are dropped on load.
/// </summary>
internal static class RecentProjectStore
{
    private const int MaxRecent = 10;

    // The file name is this port's choice.
    private static string FilePath => Path.Combine(AppPaths.LocalAppData, "recent-projects.json");

    public static List<RecentProjectEntry> Load() =>
        [.. LoadPaths().Where(File.Exists).Select(p => new RecentProjectEntry(p))];

    /// <summary>Puts the path first, removing an earlier mention of it.</summary>
    public static void AddOrBump(string path)
    {
        var full = Path.GetFullPath(path);
        var paths = LoadPaths()
            .Where(p => !p.Equals(full, StringComparison.OrdinalIgnoreCase))
            .Prepend(full)
            .Take(MaxRecent);
        try
        {
            Directory.CreateDirectory(AppPaths.LocalAppData);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(paths));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn($"Recent projects could not be saved: {ex.Message}");
        }
    }

    private static List<string> LoadPaths()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? [] : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
