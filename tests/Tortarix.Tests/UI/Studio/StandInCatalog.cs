using Microsoft.Extensions.Options;
using Tortarix.Catalog;
using Tortarix.Catalog.Patterns;
using Tortarix.Catalog.Profiles;
using Tortarix.CatalogServer;
using Tortarix.Genre;
using Tortarix.Genre.Serialization;

namespace Tortarix.Tests.UI.Studio;

/// <summary>The catalog stand-in, synced once into a temporary folder and loaded as the app does at start-up.</summary>
public sealed class StandInCatalog : IDisposable
{
    /// <summary>
    /// Each fixture instance gets its own folder, deleted with everything in it on Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tortarix-ui-catalog").FullName;

    public StandInCatalog()
    {
        Options = Microsoft.Extensions.Options.Options.Create(new CatalogOptions
        {
            Uri = Server.BaseUri,
            GenresPath = Path.Combine(_root, "genres"),
            ProfilesPath = Path.Combine(_root, "profiles"),
            PatternsPath = Path.Combine(_root, "patterns"),
            ArticulationMapsPath = Path.Combine(_root, "maps"),
            InstrumentsPath = Path.Combine(_root, "instruments"),
        });
        var profiles = new ProfileStore(Options);
        // The sync is blocking and must finish first, because the genre load below reads from the
        // catalog folders.
        new CatalogSyncService(new HttpClient(), Options, profiles).SyncAsync().GetAwaiter().GetResult();
        Genres.Load(new GenreProfileStore(Options.Value.ResolvedGenresPath).LoadAll(profiles));
        Patterns = new PatternStore(Options);
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Server.BaseUri is already set when
    /// Options is built.
    /// </summary>
    public CatalogStandIn Server { get; } = new(Path.Combine(AppContext.BaseDirectory, "catalog-data"));
    public IOptions<CatalogOptions> Options { get; }
    public GenreProfileLibrary Genres { get; } = new();
    public PatternStore Patterns { get; }

    public void Dispose()
    {
        Server.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}
