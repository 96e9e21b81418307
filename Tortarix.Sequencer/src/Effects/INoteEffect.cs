namespace Tortarix.Sequencer.Effects;

/// <summary>
/// Marker for a per-note effect: where in an effect stack it belongs
/// (<see cref="Stage"/>) and what defines it (<see cref="Source"/>).
/// </summary>
public interface INoteEffect
{
    /// <summary>
    /// Identifies what defines the effect; no format is set here.
    /// </summary>
    string Source { get; }

    EffectStage Stage { get; }
}
