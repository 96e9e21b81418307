using System.Collections.Generic;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Sequencer.Effects;

/// <summary>
/// An effect applied to a whole timed event stream. Distinct from
/// <see cref="INoteEffect"/>, the per-note marker.
/// </summary>
public interface IEffectPlugin
{
    /// <summary>Breaks a tie between two effects on the same stage — ascending,
    /// lower runs first.</summary>
    int Order { get; }

    /// <summary>
    /// Effects run stage by stage in the order Filter, Transform, Expand, and Order only breaks
    /// ties within a stage.
    /// </summary>
    EffectStage Stage { get; }

    /// <summary>
    /// Rewrites <paramref name="events"/> for one <paramref name="layer"/>.
    /// </summary>
    IReadOnlyList<MidiEvent> Apply(IReadOnlyList<MidiEvent> events, EffectLayer layer);
}
