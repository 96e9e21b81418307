namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>A trigger opcode.</summary>
/// <param name="Value">The trigger.</param>
public record TriggerOpCode(Trigger Value) : OpCode(OpCodeType.Trigger);
