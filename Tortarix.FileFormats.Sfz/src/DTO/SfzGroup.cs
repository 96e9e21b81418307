using System.Collections.Generic;

namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>
/// DefaultPath is the only optional member; all others must be set on construction, though an empty
/// list or label is allowed.
/// </summary>
public record SfzGroup
{
    /// <summary>
    /// The path component that is automatically added to any sample paths within this group (<c>null</c> if none is
    /// specified).
    /// </summary>
    public string? DefaultPath { get; init; }

    /// <summary>Text label to describe this group.</summary>
    public required string Label { get; init; }

    /// <summary>Opcodes present in this group but not supported by any region in this group.</summary>
    public required IReadOnlyList<OpCode> Opcodes { get; init; }

    /// <summary>List of regions, which can reference samples.</summary>
    public required IReadOnlyList<SfzRegion> Regions { get; init; }
}
