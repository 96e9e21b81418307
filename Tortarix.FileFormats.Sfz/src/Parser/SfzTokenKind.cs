namespace Tortarix.FileFormats.Sfz.Parser;

/// <summary>
/// Highest-level SFZ token kinds.
/// </summary>
internal enum SfzTokenKind
{
    /// <summary>
    /// Only two kinds exist; anything that is not a header is treated by this enum as an opcode.
    /// </summary>
    Header = 0,
    Opcode = 1
}
