namespace Tortarix.Sequencer.Guitar.Templates;

/// <summary>
/// One step of a rhythm skeleton grid: strum direction, musical role, velocity and
/// strum speed.
/// </summary>
public readonly record struct SkeletonStep(
    StrumDirection Direction,
    StepRole       Role,
    float          Velocity = 0.8f)
{
    /// <summary>
    /// Rest uses direction None, role Off and velocity 0, so a rest step is silent and takes no
    /// voicing.
    /// </summary>
    public static readonly SkeletonStep Rest = new(StrumDirection.None, StepRole.None, Velocity: 0f);
    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public double StrumSpeed { get; init; }
}
