/*
 * An opcode record that pairs its type with a string value.
 */
namespace Tortarix.FileFormats.Sfz.DTO {
    /// <summary>
    /// Type goes to the OpCode base; record equality also compares Value.
    /// </summary>
    public record StringOpCode(OpCodeType Type, string Value) : OpCode(Type);
}
