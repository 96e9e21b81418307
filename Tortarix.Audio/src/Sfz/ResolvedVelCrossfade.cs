namespace Tortarix.Audio.Sfz;

/// <summary>
/// Resolved velocity-crossfade attributes for one region. The four-attribute
/// representation matches the SFZ spec: <c>xfin_lo_vel</c> / <c>xfin_hi_vel</c>
/// describe the fade-in piecewise-linear ramp, <c>xfout_lo_vel</c> / <c>xfout_hi_vel</c>
/// the fade-out ramp. All four default to "no fade" (fade-in 0..0, fade-out 127..127)
/// when the opcodes are absent.
/// </summary>
public record ResolvedVelCrossfade(int XfInLoVel, int XfInHiVel, int XfOutLoVel, int XfOutHiVel)
{
    /// <summary>True when at least one of the four opcodes deviates from the unity defaults.</summary>
    public bool IsActive =>
        XfInLoVel != 0 || XfInHiVel != 0 || XfOutLoVel != 127 || XfOutHiVel != 127;
}
