/*
 * Names the per-user data folder under local application data, and switches to a separate
 * development folder when configuration sets Debug to true.
 */
namespace Tortarix.Core;

using System.IO;

using Microsoft.Extensions.Configuration;

public static class AppPaths
{
    public static string DataFolder { get; private set; } = "Tortarix";
    public static string LocalAppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolder);

    public static void Initialize(IConfiguration config)
    {
        if (string.Equals(config["Debug"], "true", StringComparison.OrdinalIgnoreCase))
            DataFolder = "Tortarix-Dev";
    }
}
