using System.Threading;
using Tortarix.Catalog.Instruments.DTO;
using Tortarix.Catalog.Instruments.Models;
using Tortarix.Catalog.Utils;

namespace Tortarix.Catalog.Instruments;

/// <summary>
/// Fetches the instrument catalog and installs packages from it.
/// </summary>
public interface IPackageManager
{
    /// <summary>Fetches the catalog as a list of <see cref="CatalogInstrumentDTO"/> objects.</summary>
    Task<IReadOnlyList<CatalogInstrumentDTO>> GetCatalogAsync(CancellationToken ct = default);

    /// <summary>Installs <paramref name="package"/>, reporting progress through <paramref name="progress"/>.</summary>
    Task InstallAsync(PendingPackage package,
                      IProgress<KitDownloadProgress>? progress = null,
                      CancellationToken ct = default);
}
