using Tortarix.Catalog.Instruments.DTO;

namespace Tortarix.Catalog.Instruments.Models;

/// <summary>A catalog instrument chosen for installation.</summary>
public sealed record PendingPackage(CatalogInstrumentDTO Instrument);
