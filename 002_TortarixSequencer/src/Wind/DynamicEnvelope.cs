namespace Tortarix.Sequencer.Wind;

/// <summary>Dynamic envelope shape: linear, accelerating, or decelerating curve.</summary>
public enum DynamicCurve { Linear, Exponential, Logarithmic }

/// <summary>Per-phrase dynamic envelope: start/end dynamics with a curve.</summary>
public sealed class DynamicEnvelope
{
    /// <summary>Dynamic level at the start of the phrase.</summary>
    public DynamicLevel Start { get; set; } = DynamicLevel.Mf;

    /// <summary>Dynamic level at the end of the phrase.</summary>
    public DynamicLevel End { get; set; } = DynamicLevel.Mf;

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

    /// <summary>Convert DynamicLevel to a normalized 0.0–1.0 scalar.</summary>
    private static float LevelToScalar(DynamicLevel level) => level switch
    {
        DynamicLevel.Pp => 0.25f,
        DynamicLevel.P => 0.40f,
        DynamicLevel.Mp => 0.56f,
        DynamicLevel.Mf => 0.70f,
        DynamicLevel.F => 0.85f,
        DynamicLevel.Ff => 1.00f,
        _ => 0.70f,
    };

    /// <summary>Convert DynamicLevel to MIDI CC2 (breath control) value.</summary>
    public static byte LevelToCC2(DynamicLevel level) => level switch
    {
        DynamicLevel.Pp => 32,
        DynamicLevel.P => 52,
        DynamicLevel.Mp => 72,
        DynamicLevel.Mf => 90,
        DynamicLevel.F => 108,
        DynamicLevel.Ff => 127,
        _ => 90,
    };
}
