/*
 * Carries one note's duration, tick and velocity offsets, tagged with a fixed source and the
 * Transform stage.
 */
namespace Tortarix.Sequencer.Effects;

public sealed class HumanizationEffect : INoteEffect
{
    public long DurationOffset { get; init; }

    public long TickOffset { get; init; }

    public float VelocityOffset { get; init; }

    public string Source => "humanize";

    public EffectStage Stage => EffectStage.Transform;
}
