namespace Tortarix.Sequencer.Model;

/// <summary>
/// How a fade's amplitude multiplier is computed across its length.
/// </summary>
public enum FadeCurve
{
    /// <summary>Straight ramp: <c>t</c>.</summary>
    Linear,

    /// <summary>Constant-power pan law (-3 dB at equal gains): <c>sin(t·π/2)</c>
    /// in, <c>cos(t·π/2)</c> out.</summary>
    EqualPower,

    /// <summary>Slow start, fast finish in (<c>t²</c>); the mirror image out
    /// (<c>1 − t²</c>).</summary>
    Exponential
}
