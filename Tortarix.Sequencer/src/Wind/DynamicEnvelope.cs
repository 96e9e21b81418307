namespace Tortarix.Sequencer.Wind;

/// <summary>Dynamic envelope shape: linear, accelerating, or decelerating curve.</summary>
public enum DynamicCurve { Linear, Exponential, Logarithmic }

/// <summary>Per-phrase dynamic envelope: start/end dynamics with a curve.</summary>
public sealed class DynamicEnvelope
{
    /// <summary>Dynamic level at the start of the phrase.</summary>
    public DynamicLevel Start { get; set; } = DynamicLevel.MF;

    /// <summary>Dynamic level at the end of the phrase.</summary>
    public DynamicLevel End { get; set; } = DynamicLevel.MF;

    /// <summary>Interpolation curve between start and end.</summary>
    public DynamicCurve Curve { get; set; }

    /// <summary>Create a copy of this envelope.</summary>
    public DynamicEnvelope Clone() => new() { Start = Start, End = End, Curve = Curve };

    /// <summary>Sample the normalized dynamic value (0.0–1.0) at a given phrase fraction (0.0–1.0).
    /// Uses the curve to interpolate between start and end dynamics.</summary>
    public float Sample(float t)
    {
        // Clamping here keeps the result inside the span between the start and end scalars even
        // when the fraction is out of range.
        t = Math.Clamp(t, 0f, 1f);
        float startVal = LevelToScalar(Start);
        float endVal = LevelToScalar(End);
        float adjusted = CurveAdjust(t);
        return startVal + (endVal - startVal) * adjusted;
    }

    /// <summary>Apply the curve function to a normalized time value.</summary>
    public float CurveAdjust(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return Curve switch
        {
            DynamicCurve.Exponential => t * t, // ease-in
            DynamicCurve.Logarithmic => 1f - (1f - t) * (1f - t), // ease-out
            _ => t,
        };
    }

    /// <summary>Convert DynamicLevel to a normalized 0.0–1.0 scalar. The levels below pp continue
    /// the steps downward, and Silence is 0, so a swell from silence starts from nothing.</summary>
    private static float LevelToScalar(DynamicLevel level) => level switch
    {
        DynamicLevel.Silence => 0f,
        DynamicLevel.PPPP => 0.06f,
        DynamicLevel.PPP => 0.14f,
        DynamicLevel.PP => 0.25f,
        DynamicLevel.P => 0.40f,
        DynamicLevel.MP => 0.56f,
        DynamicLevel.MF => 0.70f,
        DynamicLevel.F => 0.85f,
        DynamicLevel.FF => 1.00f,
        _ => 0.70f,
    };

    /// <summary>Convert DynamicLevel to MIDI CC2 (breath control) value.</summary>
    public static byte LevelToCC2(DynamicLevel level) => level switch
    {
        DynamicLevel.Silence => 0,
        DynamicLevel.PPPP => 8,
        DynamicLevel.PPP => 18,
        DynamicLevel.PP => 32,
        DynamicLevel.P => 52,
        DynamicLevel.MP => 72,
        DynamicLevel.MF => 90,
        DynamicLevel.F => 108,
        DynamicLevel.FF => 127,
        _ => 90,
    };
}
