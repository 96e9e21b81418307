namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>An xf_cccurve opcode.</summary>
/// <param name="Value">The xf cc curve.</param>
public record XfCcCurveOpCode(XfCcCurveType Value) : OpCode(OpCodeType.XfCcCurve);
