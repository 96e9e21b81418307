/*
 * Wraps one catalog instrument entry for the library list, exposing its name, vendor, formatted
 * size and license badges, a tier color, and an installed flag that is set from outside.
 */
using Avalonia.Media;
using Tortarix.Catalog.Instruments.DTO;
using Tortarix.Core;

namespace Tortarix.UI.Library.Catalog;

public sealed class CatalogItemVm
{
    public CatalogItemVm(CatalogInstrumentDTO entry) => Entry = entry;

    public CatalogInstrumentDTO Entry { get; }
    public bool IsInstalled { get; set; }

    public string Name => Entry.Name;

    /// <summary>
    /// PackageSize is in megabytes: 1 or more shows whole MB, above 0 shows KB, and anything else
    /// is empty. For example, 0.25 gives "256 KB" and 3.6 gives "4 MB".
    /// </summary>
    public string SizeBadge => Entry.PackageSize switch { >= 1 => $"{Entry.PackageSize:0} MB", > 0 => $"{Entry.PackageSize * 1024:0} KB", _ => "" };
    /// <summary>
    /// The free tier gets a filled dot before the license, every other tier a hollow one.
    /// </summary>
    public string LicenseBadge => Entry.Tier == Tier.Free ? $"● {Entry.License}" : $"○ {Entry.License}";

    public IBrush TierBrush => Entry.Tier == Tier.Free
        ? new SolidColorBrush(Color.Parse("#a6e3a1"))
        : new SolidColorBrush(Color.Parse("#f9e2af"));

    public string Vendor => Entry.Vendor;
}
