namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>
/// An <see cref="OpCode" /> consisting of an integer value
/// </summary>
/// <param name="Type"><inheritdoc /></param>
/// <param name="Value">The integer value of the <see cref="IntOpCode" />.</param>
/// <param name="Modifiers"><inheritdoc cref="FloatOpCode.Modifiers" /></param>
public record IntOpCode(OpCodeType Type, int Value, IReadOnlyList<CcModifier> Modifiers) : OpCode(Type)
{
    /// <summary>
    /// Convenience constructor for the common case of an opcode with no CC modulation.
    /// </summary>
    /// <param name="type">The opcode type.</param>
    /// <param name="value">The opcode's base integer value.</param>
    public IntOpCode(OpCodeType type, int value) : this(type, value, Array.Empty<CcModifier>()) { }
}
