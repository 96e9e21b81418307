namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>A generic cc condition opcode.</summary>
/// <param name="Type">The opcode type.</param>
/// <param name="CcNumber">The controller number.</param>
/// <param name="Value">The controller value.</param>
public record CcConditionOpCode(OpCodeType Type, int CcNumber, int Value) : OpCode(Type);
