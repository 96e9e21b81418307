namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>
/// An <see cref="OpCode" /> consisting of a float value
/// </summary>
/// <param name="Type"><inheritdoc /></param>
/// <param name="Value">The single float value of the <see cref="FloatOpCode" />.</param>
/// <param name="Modifiers">
/// PMC modifiers parsed from <c>cc&lt;N&gt;=value</c> opcode suffixes. Empty when the opcode carries no CC
/// modulation (the overwhelming majority of opcodes). The Player applies the cumulative dynamic offset at
/// hot-path-1 — the parser only collects the suffixes here.
/// </param>
public record FloatOpCode(OpCodeType Type, float Value, IReadOnlyList<CcModifier> Modifiers) : OpCode(Type)
{
    /// <summary>
    /// Convenience constructor for the common case of an opcode with no CC modulation.
    /// </summary>
    /// <param name="type">The opcode type.</param>
    /// <param name="value">The opcode's base float value.</param>
    public FloatOpCode(OpCodeType type, float value) : this(type, value, Array.Empty<CcModifier>()) { }
}
