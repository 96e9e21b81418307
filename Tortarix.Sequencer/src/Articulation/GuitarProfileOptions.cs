using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// Options for the guitar articulation profile.
/// </summary>
public sealed class GuitarProfileOptions
{
    /// <summary>Whether adjacent source notes alternate strum direction.</summary>
    public bool AlternateStrum { get; init; } = true;

    /// <summary>Tick separation between strum onsets.</summary>
    public int StrumFanOutTicks { get; init; } = 6;

    /// <summary>Maximum fret span.</summary>
    public int MaxFretSpan { get; init; } = 4;

    /// <summary>Per-voice velocity taper across a strum.</summary>
    public float StrumVelocityTaper { get; init; } = 0.03f;

    /// <summary>Velocity multiplier for palm-muted notes.</summary>
    public float PalmMuteVelocityScale { get; init; } = 0.7f;

    /// <summary>Optional gate-length factor for palm-muted notes.</summary>
    public float? PalmMuteFactor { get; init; }

    /// <summary>
    /// Whether the strum starts as a downstroke.
    /// </summary>
    public bool StrumDown { get; init; } = true;
}
