namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>
/// Base type of a single parsed SFZ opcode
/// </summary>
/// <param name="Type">The <see cref="OpCodeType" /> identifying the opcode.</param>
public abstract record OpCode(OpCodeType Type);
