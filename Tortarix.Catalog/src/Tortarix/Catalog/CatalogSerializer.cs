/*
 * Shared JSON settings for catalog data: web defaults, case-insensitive property matching, and
 * nulls left out when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tortarix.Catalog;

internal static class CatalogSerializer
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
