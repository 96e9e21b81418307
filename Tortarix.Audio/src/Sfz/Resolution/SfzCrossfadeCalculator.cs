/*
 * Turns SFZ crossfade settings into gain multipliers and decides whether a random value falls in a
 * region's random range. ComputeCrossfadeGain multiplies the CC crossfade gain of the region,
 * group and master levels. For each level, ComputeSingleCrossfade reads the xfin/xfout bounds and
 * the current CC value and passes them to CcCrossfadeIn or CcCrossfadeOut.
 * ComputeVelocityCrossfadeGain feeds velocity through the same two curve functions, so every
 * result is a factor between 0 and 1.
 */
using Tortarix.Audio.Sfz.Opcodes;
using Tortarix.FileFormats.Sfz.DTO;

namespace Tortarix.Audio.Sfz.Resolution;

internal static class SfzCrossfadeCalculator
{
    /// <summary>
    /// Rises from 0 at lo to 1 at hi; for example lo=0, hi=100, ccVal=25 gives 0.25 linear, or 0.5
    /// under the Power curve. An empty or inverted range means no fade and gives full gain.
    /// </summary>
    public static float CcCrossfadeIn(int ccVal, int lo, int hi, XfCcCurveType curve)
    {
        if (hi <= lo)
        {
            return 1f;
        }

        if (ccVal <= lo)
        {
            return 0f;
        }

        if (ccVal >= hi)
        {
            return 1f;
        }

        var linear = (float)(ccVal - lo) / (hi - lo);
        return curve == XfCcCurveType.Power
            ? MathF.Sqrt(linear)
            : linear;
    }

    /// <summary>
    /// Mirror of CcCrossfadeIn, falling from 1 at lo to 0 at hi; lo=0, hi=100, ccVal=25 gives 0.75
    /// linear, or about 0.866 under Power.
    /// </summary>
    public static float CcCrossfadeOut(int ccVal, int lo, int hi, XfCcCurveType curve)
    {
        if (hi <= lo)
        {
            return 1f;
        }

        if (ccVal <= lo)
        {
            return 1f;
        }

        if (ccVal >= hi)
        {
            return 0f;
        }

        var linear = 1f - (float)(ccVal - lo) / (hi - lo);
        return curve == XfCcCurveType.Power
            ? MathF.Sqrt(linear)
            : linear;
    }

    /// <summary>
    /// The levels combine by multiplication, so a zero from any one level silences the result.
    /// </summary>
    public static float ComputeCrossfadeGain(
        IReadOnlyList<OpCode> regionOpcodes,
        IReadOnlyList<OpCode> groupOpcodes,
        IReadOnlyList<OpCode> masterOpcodes,
        IReadOnlyDictionary<int, float>? ccState)
    {
        var gain = 1f;
        gain *= ComputeSingleCrossfade(regionOpcodes, ccState);
        gain *= ComputeSingleCrossfade(groupOpcodes, ccState);

        if (masterOpcodes is not null)
        {
            gain *= ComputeSingleCrossfade(masterOpcodes, ccState);
        }

        return gain;
    }

    public static float ComputeSingleCrossfade(
        IReadOnlyList<OpCode> opcodes,
        IReadOnlyDictionary<int, float>? ccState)
    {
        var gain = 1f;
        // When no curve opcode is given, the curve defaults to Power, and the first curve opcode
        // wins if there are several.
        var curveType = opcodes.OfType<XfCcCurveOpCode>().FirstOrDefault()?.Value ?? XfCcCurveType.Power;

        // xfin_locc/xfin_hicc
        var xfInLoCc = opcodes.OfType<CcConditionOpCode>().FirstOrDefault(o => o.Type == OpCodeType.XfInLoCc);
        var xfInHiCc = opcodes.OfType<CcConditionOpCode>().FirstOrDefault(o => o.Type == OpCodeType.XfInHiCc);

        // A fade applies only when both its bounds are present, and only the first opcode of each
        // kind counts.
        if (xfInLoCc is not null && xfInHiCc is not null)
        {
            // The CC number comes from the lo opcode. An absent CC state or CC reads as 0, then is
            // scaled by 127 and truncated, so 0.5 becomes 63.
            var rawCc = ccState?.TryGetValue(xfInLoCc.CcNumber, out var ccVal) == true ? ccVal : 0f;
            var ccInt = (int)(rawCc * 127);
            gain *= CcCrossfadeIn(ccInt, xfInLoCc.Value, xfInHiCc.Value, curveType);
        }

        // xfout_locc/xfout_hicc
        var xfOutLoCc = opcodes.OfType<CcConditionOpCode>().FirstOrDefault(o => o.Type == OpCodeType.XfOutLoCc);
        var xfOutHiCc = opcodes.OfType<CcConditionOpCode>().FirstOrDefault(o => o.Type == OpCodeType.XfOutHiCc);
        if (xfOutLoCc is not null && xfOutHiCc is not null)
        {
            var rawCc = ccState?.TryGetValue(xfOutLoCc.CcNumber, out var ccVal) == true ? ccVal : 0f;
            var ccInt = (int)(rawCc * 127);
            gain *= CcCrossfadeOut(ccInt, xfOutLoCc.Value, xfOutHiCc.Value, curveType);
        }

        return gain;
    }

    /// <summary>
    /// Velocity is scaled to 0–127 as the CC values are, and always uses the Power curve.
    /// </summary>
    public static float ComputeVelocityCrossfadeGain(float velocity, ResolvedVelCrossfade xf)
    {
        var velInt = (int)(velocity * 127);
        var gain = 1f;

        // A fade-in top of 0 and a fade-out top of 127 both mean the fade is left out.
        if (xf.XfInHiVel > 0)
        {
            gain *= CcCrossfadeIn(velInt, xf.XfInLoVel, xf.XfInHiVel, XfCcCurveType.Power);
        }

        if (xf.XfOutHiVel < 127)
        {
            gain *= CcCrossfadeOut(velInt, xf.XfOutLoVel, xf.XfOutHiVel, XfCcCurveType.Power);
        }

        return gain;
    }

    /// <summary>
    /// Returns true if the randomValue falls within the random range (or if no range is specified).
    /// </summary>
    public static bool RandomRangeMatches(
        IReadOnlyList<OpCode> opcodes,
        IReadOnlyList<OpCode>? parentOpcodes,
        float randomValue)
    {
        var lo = SfzOpcodeReader.GetFloat(opcodes, OpCodeType.LoRand)
                 ?? (parentOpcodes is not null ? SfzOpcodeReader.GetFloat(parentOpcodes, OpCodeType.LoRand) : null);
        var hi = SfzOpcodeReader.GetFloat(opcodes, OpCodeType.HiRand)
                 ?? (parentOpcodes is not null ? SfzOpcodeReader.GetFloat(parentOpcodes, OpCodeType.HiRand) : null);

        if (lo is null && hi is null)
        {
            return true;
        }

        // A missing bound opens that side of the range to 0 or 1, and both ends count as inside.
        var rangeLo = lo ?? 0f;
        var rangeHi = hi ?? 1f;
        return randomValue >= rangeLo && randomValue <= rangeHi;
    }
}
