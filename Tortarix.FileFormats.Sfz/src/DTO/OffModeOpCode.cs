namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>An off_mode opcode.</summary>
/// <param name="Value">The off mode.</param>
public record OffModeOpCode(OffMode Value) : OpCode(OpCodeType.OffMode);
