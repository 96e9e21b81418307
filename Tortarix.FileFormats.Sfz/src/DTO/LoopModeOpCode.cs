namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>A loop_mode opcode.</summary>
/// <param name="Value">The loop mode.</param>
public record LoopModeOpCode(LoopMode Value) : OpCode(OpCodeType.LoopMode);
