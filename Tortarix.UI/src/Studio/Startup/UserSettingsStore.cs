using System.Text.Json;
using System.Text.Json.Serialization;
using Tortarix.Core;

namespace Tortarix.UI.Studio.Startup;

/// <summary>Reads and writes <see cref="UserSettings"/>.</summary>
public static class UserSettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    // The file name is this port's choice: settings.json in the app's data folder.
    private static string FilePath => Path.Combine(AppPaths.LocalAppData, "settings.json");

    /// <summary>The saved settings, or fresh defaults when there is no readable file.</summary>
    public static UserSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath), Options) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Logger.Warn($"Settings could not be read: {ex.Message}");
        }
        return new();
    }

    public static void Save(UserSettings settings)
    {
        Directory.CreateDirectory(AppPaths.LocalAppData);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
    }
}
