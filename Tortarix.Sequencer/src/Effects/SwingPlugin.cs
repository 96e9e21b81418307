/*
 * Delays offbeat notes. SwingMath computes a delay for starts in the second half of each 480-tick
 * span, SwingEffect stores it per note, and the Transform-stage plugin moves Note and NoteOn
 * events by it. NoteOff events never move, so each shifted NoteOn is capped to stay before its
 * NoteOff.
 */
using System.Collections.Generic;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Sequencer.Effects;

public sealed class SwingEffect : INoteEffect
{
    public long TickOffset { get; init; }

    public string Source => "swing";
    public EffectStage Stage => EffectStage.Transform;
}

public static class SwingMath
{
    public static long OffsetTicks(long startTick, float swingRatio)
    {
        if (swingRatio <= 0f) return 0;

        // The largest delay is ratio × 80 ticks, so 0.5 gives 40. It falls linearly to 0 across
        // the second half of the span. A start 360 ticks into the span gets 20 ticks.
        long maxOffset = (long)(swingRatio * 80f);
        long within = startTick % 480L;

        if (within < 240L) return 0;

        double t = (within - 240) / 240.0;
        long offset = (long)(maxOffset * (1.0 - t));

        return offset > 0 ? offset : 0;
    }
}

public sealed class SwingPlugin : IEffectPlugin
{
    public EffectStage Stage => EffectStage.Transform;
    public int Order => 10;

    public IReadOnlyList<MidiEvent> Apply(IReadOnlyList<MidiEvent> events, EffectLayer layer)
    {
        if (!layer.HasEffects) return events;

        var swingByNote = new Dictionary<int, SwingEffect>();
        foreach (int noteIndex in layer.NoteIndices)
        {
            foreach (var effect in layer.Get(noteIndex, EffectStage.Transform))
            {
                if (effect is SwingEffect se)
                {
                    swingByNote[noteIndex] = se;
                    break;
                }
            }
        }

        if (swingByNote.Count == 0) return events;

        var result = new List<MidiEvent>(events.Count);
        int noteIdx = 0;
        // Tracks the position in the input so that the NoteOff search starts just after the
        // current NoteOn.
        int pos = -1;

        foreach (var evt in events)
        {
            pos++;
            if (evt is MidiEvent.Note note)
            {
                if (swingByNote.TryGetValue(noteIdx, out var se) && se.TickOffset != 0)
                {
                    // Shifted ticks never go below zero.
                    long tick = System.Math.Max(0, note.Tick + se.TickOffset);
                    result.Add(note with { Tick = tick });
                }
                else
                {
                    result.Add(evt);
                }
                noteIdx++;
            }
            else if (evt is MidiEvent.NoteOn on)
            {
                if (swingByNote.TryGetValue(noteIdx, out var se) && se.TickOffset != 0)
                {
                    long tick = System.Math.Max(0, on.Tick + se.TickOffset);
                    // Keep the shifted NoteOn before its unshifted NoteOff.
                    long? offTick = FindOffTick(events, pos + 1, on);
                    // Example: a NoteOn at 240 shifted by 40 with its NoteOff at 260 is capped at
                    // 259. If the NoteOff has the same tick as the NoteOn, it stays where it was.
                    // With no matching NoteOff there is no cap.
                    if (offTick.HasValue)
                        tick = System.Math.Min(tick, System.Math.Max(on.Tick, offTick.Value - 1));
                    result.Add(new MidiEvent.NoteOn(tick, on.MidiNote, on.Velocity));
                }
                else
                {
                    result.Add(evt);
                }
                noteIdx++;
            }
            else if (evt is MidiEvent.NoteOff)
            {
                result.Add(evt);
            }
            else
            {
                result.Add(evt);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the tick of the first later NoteOff with the same pitch, scanning linearly.
    /// </summary>
    private static long? FindOffTick(IReadOnlyList<MidiEvent> events, int from, MidiEvent.NoteOn on)
    {
        for (int i = from; i < events.Count; i++)
        {
            if (events[i] is MidiEvent.NoteOff off && off.MidiNote == on.MidiNote)
                return off.Tick;
        }
        return null;
    }
}
