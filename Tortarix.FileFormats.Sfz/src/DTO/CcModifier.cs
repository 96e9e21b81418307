namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>
/// Parameter modulation controller (PMC) entry parsed from a <c>cc&lt;N&gt;=&lt;scale&gt;</c> suffix on a SFZ opcode.
/// </summary>
/// <remarks>
/// Per the SFZ spec, a single opcode may carry multiple modifiers (e.g. <c>cutoff_cc1=4800 cutoff_cc2=2000</c>); they
/// apply in declaration order and have a cumulative effect — a modifier whose condition is not met contributes zero.
/// Optional <c>curvecc&lt;N&gt;</c> (piecewise-linear curve) and <c>stepcc&lt;N&gt;</c> (quantization) sub-suffixes are
/// folded in by the parser when present.
/// </remarks>
/// <param name="CcNumber">MIDI CC controller number driving this modulation (0-127).</param>
/// <param name="Scale">Modulation amount applied per CC unit (curve points are normalized to 0-1 elsewhere).</param>
/// <param name="CurveId">SFZ v2 piecewise-linear curve id, or null if linear modulation is used.</param>
/// <param name="Step">SFZ v2 quantization step, or null if no quantization is applied.</param>
public record CcModifier(int CcNumber, float Scale, int? CurveId, float? Step);
