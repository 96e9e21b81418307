using Microsoft.Extensions.DependencyInjection;

namespace Tortarix.Catalog;

public static class CatalogServiceCollectionExtensions
{
    /// <summary>
    /// Registers the catalog sync. It takes the shared HttpClient, the catalog options and the
    /// profile store, which the app registers itself.
    /// </summary>
    public static IServiceCollection AddCatalog(this IServiceCollection services) =>
        services.AddSingleton<CatalogSyncService>();
}
