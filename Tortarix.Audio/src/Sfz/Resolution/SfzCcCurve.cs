namespace Tortarix.Audio.Sfz.Resolution;

/// <summary>
/// Applies the SFZ <c>curve_cc&lt;N&gt;</c> shape to a normalized 0..1 CC value, returning
/// a new value that the resolver then maps into the opcode's range.
///
/// <para>Supported curve types:</para>
/// <list type="bullet">
///   <item>0 / unset (implicit default) — linear passthrough</item>
///   <item>001 — polar bipolar (<c>2*cc − 1</c>): centered at 0.5, spans -1..+1</item>
///   <item>002 — inverted linear (<c>1 − cc</c>)</item>
///   <item>003 — inverted polar (<c>1 − 2*cc</c>)</item>
///   <item>005 — square-root (<c>√cc</c>): fast rise, full at 1.0</item>
///   <item>006 — inverted square-root (<c>√(1 − cc)</c>)</item>
/// </list>
///
/// <para>Any other curve id falls back to linear passthrough.</para>
/// </summary>
internal static class SfzCcCurve
{
    /// <summary>
    /// Returns the curve-shaped value. <paramref name="curveId"/> of null means "apply
    /// the default" (linear passthrough).
    /// </summary>
    public static float Evaluate(int? curveId, float cc)
    {
        // Input is clamped first so every curve stays in range: sqrt never sees a negative, and
        // out-of-range CC values saturate. For example, cc = 1.3 becomes 1, so curve 1 returns +1
        // and curve 6 returns 0.
        var x = Math.Clamp(cc, 0f, 1f);
        // Null and unknown ids both hit the discard arm. Curves 1 and 3 return -1..+1, not 0..1,
        // so the caller's range mapping must handle negatives.
        return curveId switch
        {
            1 => 2f * x - 1f,                // polar: bipolar -1..+1
            2 => 1f - x,                     // inverted linear
            3 => 1f - 2f * x,                // inverted polar: +1..-1
            5 => MathF.Sqrt(x),              // sqrt
            6 => MathF.Sqrt(1f - x),         // inverted sqrt
            _ => x                            // unset/other: linear passthrough
        };
    }
}
