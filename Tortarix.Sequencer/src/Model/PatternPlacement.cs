/*
 * Places a pattern on a timeline at a start tick, with its own automation lanes, effect chain and
 * id. SetClipLength keeps a clip length only when it exceeds the pattern's own length.
 */
using Tortarix.Core.Effects;
using System;
using System.Collections.Generic;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Sequencer.Model;

public sealed class PatternPlacement(ITrackPattern pattern, long startTick)
{
    public List<AutomationLane> AutomationLanes { get; } = [];

    public EffectChain Effects { get; } = new();

    public string Id { get; init; } = Guid.NewGuid().ToString();

    /// <summary>If set, used as the clip's visible/loop length instead of Pattern.LengthTicks.</summary>
    public long? ClipLengthTicks { get; private set; }

    /// <summary>
    /// The larger value always wins, so a clip never displays shorter than its pattern: with a
    /// 1920-tick pattern and a 3840-tick clip, the length is 3840, but if the pattern later grows
    /// to 4800, it is 4800.
    /// </summary>
    public long LengthTicks => Math.Max(ClipLengthTicks ?? 0, Pattern.LengthTicks);
    public long EndTick => StartTick + LengthTicks;

    public void SetClipLength(long lengthTicks)
        => ClipLengthTicks = lengthTicks > Pattern.LengthTicks ? lengthTicks : null;

    public ITrackPattern Pattern { get; set; } = pattern;

    public long StartTick { get; set; } = startTick;

    public Midi.Articulation? DefaultArticulation { get; set; }
}
