namespace Tortarix.Sequencer.Effects;

/// <summary>How a stutter's repetitions' velocities multiply across one cycle.</summary>
public enum StutterVelocityCurve
{
    /// <summary>Every repetition gets the same velocity multiplier.</summary>
    Linear,

    /// <summary>Velocity falls as repetitions advance through the cycle — a
    /// dying roll into whatever comes next.</summary>
    Exponential,

    /// <summary>Velocity rises as repetitions advance through the cycle — a
    /// building roll heading into what comes next.</summary>
    Ramp,
}
