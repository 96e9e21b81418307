using Tortarix.Core;

namespace Tortarix.Catalog;

/// <summary>
/// The "Catalog" section of appsettings.json: where the catalog server is and where its content is
/// kept. A folder left unset defaults under the app's data folder
/// (<see cref="AppPaths.LocalAppData"/>): Catalog/genres, Catalog/profiles, Catalog/patterns,
/// Catalog/articulationmaps and Instruments.
/// </summary>
public sealed class CatalogOptions
{
    /// <summary>The catalog server, including a path segment (e.g. http://127.0.0.1:5080/c).</summary>
    public string Uri { get; set; } = "";

    private string? _instrumentsPath;

    /// <summary>Where instrument packages are installed; a saved user setting overrides it.</summary>
    public string InstrumentsPath
    {
        get => _instrumentsPath ?? Path.Combine(AppPaths.LocalAppData, "Instruments");
        set => _instrumentsPath = value;
    }

    public string? GenresPath { get; set; }
    public string? ProfilesPath { get; set; }
    public string? PatternsPath { get; set; }
    public string? ArticulationMapsPath { get; set; }

    public string ResolvedGenresPath => GenresPath ?? Path.Combine(AppPaths.LocalAppData, "Catalog", "genres");
    public string ResolvedProfilesPath => ProfilesPath ?? Path.Combine(AppPaths.LocalAppData, "Catalog", "profiles");
    /// <summary>Kept apart from the profiles: bass profiles and bass patterns use the same folder name.</summary>
    public string ResolvedPatternsPath => PatternsPath ?? Path.Combine(AppPaths.LocalAppData, "Catalog", "patterns");
    public string ResolvedArticulationMapsPath => ArticulationMapsPath ?? Path.Combine(AppPaths.LocalAppData, "Catalog", "articulationmaps");
}
