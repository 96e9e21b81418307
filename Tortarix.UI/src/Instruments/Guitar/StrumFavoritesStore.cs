/*
 * Keeps favorite strum-pattern ids in a JSON list file, read lazily on first access and then
 * cached. Every read goes through the cache, and Toggle flips one id and rewrites the whole list.
 * Ids compare case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Tortarix.Core;

namespace Tortarix.UI.Instruments.Guitar;

/// <summary>
/// Per-user strum-pattern favorites, persisted as the list of pattern ids in
/// LocalAppData — favorites are this machine's bookmarks, not shared content.
/// </summary>
internal static class StrumFavoritesStore
{
    private static readonly string FilePath =
        Path.Combine(AppPaths.LocalAppData, "strum-favorites.json");

    /// <summary>
    /// Null until the first Load; after that, every caller shares this one set.
    /// </summary>
    private static HashSet<string>? _cached;

    public static bool IsFavorite(string patternId) => Load().Contains(patternId);

    public static IReadOnlyCollection<string> All => Load();

    public static void Toggle(string patternId)
    {
        var set = Load();
        // Add returns false when the id is already present, so toggling it again removes it.
        if (!set.Add(patternId))
            set.Remove(patternId);
        Save();
    }

    private static HashSet<string> Load()
    {
        if (_cached != null) return _cached;
        try
        {
            if (!File.Exists(FilePath))
                return _cached = new(StringComparer.OrdinalIgnoreCase);
            var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? [];
            return _cached = new(list, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Logger.Error($"StrumFavoritesStore.Load failed: {ex.Message}");
            // An unreadable file yields an empty set, which the next Save writes over the file.
            return _cached = new(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(Load().ToList(),
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the in-memory change stays.
            Logger.Error($"StrumFavoritesStore.Save failed: {ex.Message}");
        }
    }
}
