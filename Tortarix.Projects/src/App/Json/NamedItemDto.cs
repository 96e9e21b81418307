/*
 * Record pairing an optional name and path with an index and optional identifier.
 */
namespace App.Json;

internal record NamedItemDto(string? Name, string? Path, int Index, string? Identifier = null);
