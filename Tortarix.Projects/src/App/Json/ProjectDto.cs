/*
 * Project-level document record. Name and Description default to a StringTable value instead of
 * null, and Version defaults to 1. Every other member stays null or zero unless set in an
 * initializer.
 */
using Formatting;
using Model;

namespace App.Json;

internal sealed record ProjectDto
{
    public string? Name { get; init; } = StringTable.DecodedString87();
    public double Tempo { get; init; }
    public string? Description { get; init; } = StringTable.DecodedString87();
    public string? Genre { get; init; }
    public int Beats { get; init; }
    public List<string>? Tags { get; init; }
    public List<ProfileDefinition>? Tracks { get; init; }
    public string? Comment { get; init; }
    public int? Seed { get; init; }
    public List<string>? Instruments { get; init; }
    public Dictionary<string, string>? Metadata { get; init; }
    public int Version { get; init; } = 1;
}
