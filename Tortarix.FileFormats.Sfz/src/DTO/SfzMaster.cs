using System.Collections.Generic;

namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>
/// Immutable record; with-expressions copy it. LoProg and HiProg are nullable, so null means the
/// bound was not given rather than program zero. Groups hold this master's contents, separate from
/// the file-level group list.
/// </summary>
public record SfzMaster
{
    /// <summary>List of groups, which contain instrument parameters for different samples.</summary>
    public required IReadOnlyList<SfzGroup> Groups { get; init; }

    /// <summary>The last bank/program in the range of bank/program combinations in which this master is applied.</summary>
    public required int? HiProg { get; init; }

    /// <summary>Files that were included via <c>#include</c> in this master.</summary>
    public required IReadOnlyList<string> IncludedFiles { get; init; }

    /// <summary>Text label to describe the master.</summary>
    public required string Label { get; init; }

    /// <summary>The first bank/program in the range of bank/program combinations in which this master is applied.</summary>
    public required int? LoProg { get; init; }

    /// <summary>Opcodes present in this master but not supported by any group in this master.</summary>
    public required IReadOnlyList<OpCode> Opcodes { get; init; }
}
