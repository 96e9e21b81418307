namespace Tortarix.Sequencer.Effects;

/// <summary>The order effects are applied in.</summary>
public enum EffectStage
{
    /// <summary>Removes or merges notes.</summary>
    Filter,

    /// <summary>Rewrites one note's own pitch or velocity.</summary>
    Transform,

    /// <summary>Adds notes — vibrato's wobble, a stutter's repetition, an
    /// ornament's grace note or mordent pair.</summary>
    Expand,
}
