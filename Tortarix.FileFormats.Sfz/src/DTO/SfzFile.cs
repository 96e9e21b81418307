using System.Collections.Generic;

namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>
/// Root of a parsed file. UnmappedOpcodes is a set, so an unknown opcode name repeated across
/// sections appears once. Groups here sit outside any master; grouped-under-master content lives in
/// Masters.
/// </summary>
public record SfzFile
{
    /// <summary>Control header, which specifies control information for the preprocessor.</summary>
    public required SfzControl Control { get; init; }

    /// <summary>Path to the <c>.sfz</c> file.</summary>
    public required string FilePath { get; init; }

    /// <summary>List of globals, which contain the initial values for tracking instrument parameters.</summary>
    public required IReadOnlyList<SfzGlobal> Globals { get; init; }

    /// <summary>List of groups, which contain instrument parameters for different samples.</summary>
    public required IReadOnlyList<SfzGroup> Groups { get; init; }

    /// <summary>List of masters, which contain instrument parameters compatible with specific MIDI programs.</summary>
    public required IReadOnlyList<SfzMaster> Masters { get; init; }

    /// <summary>Set of opcodes that aren't mapped to the <see cref="OpCodeType"/> enumeration.</summary>
    public required IReadOnlySet<string> UnmappedOpcodes { get; init; }
}
