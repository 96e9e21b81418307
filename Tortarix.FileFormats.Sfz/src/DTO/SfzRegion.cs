using System.Collections.Generic;

namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>
/// Region is the leaf of the hierarchy; Sample is required, so every region carries a sample path.
/// </summary>
public record SfzRegion
{
    /// <summary>Text label to describe this region.</summary>
    public required string Label { get; init; }

    /// <summary>Opcodes specified exactly once for each opcode name with this region.</summary>
    public required IReadOnlyList<OpCode> Opcodes { get; init; }

    /// <summary>Path to the sample for this region.</summary>
    public required string Sample { get; init; }
}
