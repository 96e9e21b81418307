/*
 * Per-note ornament data filed under the "ornament" source for the Expand stage, which
 * OrnamentPlugin reads.
 */
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Sequencer.Effects;

public sealed class OrnamentEffect : INoteEffect
{
    public int IntervalSemitones { get; init; }
    public OrnamentType Type { get; init; }

    public string Source => "ornament";
    public EffectStage Stage => EffectStage.Expand;
}
