namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>A fil_type opcode.</summary>
/// <param name="Value">The filter type.</param>
/// <param name="FilterOpCode">The generic opcode type ID, or FilType by default.</param>
public record FilTypeOpCode(SfzFilterType Value, OpCodeType FilterOpCode = OpCodeType.FilType)
	: OpCode(FilterOpCode);
