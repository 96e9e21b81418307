using Tortarix.Core;

namespace Tortarix.Catalog;

/// <summary>
/// The "Catalog" section of appsettings.json: where the catalog server is and where its content is
/// kept. A relative folder lies under the app's data folder (<see cref="AppPaths.LocalAppData"/>);
/// an absolute one is taken as it is.
/// </summary>
public sealed class CatalogOptions
{
    private string _instrumentsPath = "Instruments";

    /// <summary>The catalog server, including a path segment (e.g. http://127.0.0.1:5080/c).</summary>
    public string Uri { get; set; } = "";

    /// <summary>Where instrument packages are installed; a saved user setting overrides it.</summary>
    public string InstrumentsPath
    {
        get => Path.Combine(AppPaths.LocalAppData, _instrumentsPath);
        set => _instrumentsPath = value;
    }

    public string GenresPath { get; set; } = "Catalog/genres";
    public string ProfilesPath { get; set; } = "Catalog/profiles";
    /// <summary>Kept apart from the profiles: bass profiles and bass patterns use the same folder name.</summary>
    public string PatternsPath { get; set; } = "Catalog/patterns";
    public string ArticulationMapsPath { get; set; } = "articulation-maps";

    public string ResolvedGenresPath => Path.Combine(AppPaths.LocalAppData, GenresPath);
    public string ResolvedProfilesPath => Path.Combine(AppPaths.LocalAppData, ProfilesPath);
    public string ResolvedPatternsPath => Path.Combine(AppPaths.LocalAppData, PatternsPath);
    public string ResolvedArticulationMapsPath => Path.Combine(AppPaths.LocalAppData, ArticulationMapsPath);
}
