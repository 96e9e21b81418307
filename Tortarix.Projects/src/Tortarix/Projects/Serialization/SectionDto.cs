/*
 * Serialization record for an arrangement section: name, role, length in bars and an optional id.
 */
namespace Tortarix.Projects.Serialization;

internal record SectionDto(string Name, string Role, int LengthBars, string? Id = null);
