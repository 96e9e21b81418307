/*
 * Shifts the timing and velocity of notes that carry a HumanizationEffect by walking the event
 * stream and counting note starts to match each one to its layer index. Combined Note events are
 * rebuilt in place. A NoteOn pushes its tick offset on a per-pitch stack that the matching NoteOff
 * pops, so a split note moves as a whole and keeps its length.
 */
using Tortarix.Sequencer.Midi;

namespace Tortarix.Sequencer.Effects;
using Articulation = Tortarix.Sequencer.Midi.Articulation;

/// <summary>
/// Applies humanization effects: timing and velocity offsets.
/// </summary>
public sealed class HumanizationPlugin : IEffectPlugin
{
    public EffectStage Stage => EffectStage.Transform;

    public int Order => 20;

    public IReadOnlyList<MidiEvent> Apply(IReadOnlyList<MidiEvent> events, EffectLayer layer)
    {
        if (!layer.HasEffects)
        {
            return events;
        }

        var effectsByNote = new Dictionary<int, HumanizationEffect>();
        foreach (var index in layer.NoteIndices)
        {
            foreach (var effect in layer.Get(index, EffectStage.Transform))
            {
                if (effect is HumanizationEffect he)
                {
                    // Only the first HumanizationEffect found on a note is used; any later ones on
                    // the same note are ignored.
                    effectsByNote[index] = he;
                    break;
                }
            }
        }

        if (effectsByNote.Count == 0)
        {
            return events;
        }

        var result = new List<MidiEvent>(events.Count);
        var noteOffTickOffsets = new Dictionary<int, Stack<long>>();
        // Counts Note and NoteOn events but not NoteOff, so the n-th note start in the stream is
        // matched with layer index n.
        var noteIndex = 0;

        foreach (var evt in events)
        {
            switch (evt)
            {
                case MidiEvent.Note note:
                {
                    if (effectsByNote.TryGetValue(noteIndex, out var effect))
                    {
                        // Ticks are floored at zero and velocity is kept within 0.01 to 1; e.g.
                        // tick 10 with offset -30 becomes 0, and velocity 0.95 plus 0.1 becomes 1.
                        var newTick = Math.Max(0L, note.Tick + effect.TickOffset);
                        var newVelocity = Math.Clamp(note.Velocity + effect.VelocityOffset, 0.01f, 1f);
                        // A rebuilt note keeps the articulation and extra data the original
                        // carried.
                        result.Add(note with { Tick = newTick, Velocity = newVelocity });
                    }
                    else
                    {
                        result.Add(evt);
                    }

                    noteIndex++;
                    break;
                }
                case MidiEvent.NoteOn noteOn:
                {
                    if (effectsByNote.TryGetValue(noteIndex, out var fxOn))
                    {
                        var newTick = Math.Max(0L, noteOn.Tick + fxOn.TickOffset);
                        var newVelocity = Math.Clamp(noteOn.Velocity + fxOn.VelocityOffset, 0.01f, 1f);

                        if (!noteOffTickOffsets.TryGetValue(noteOn.MidiNote, out var stack))
                        {
                            stack = new Stack<long>();
                            noteOffTickOffsets[noteOn.MidiNote] = stack;
                        }

                        // The stack is last-in-first-out per pitch, so overlapping notes on the
                        // same pitch release their offsets in reverse order of their starts.
                        stack.Push(fxOn.TickOffset);
                        result.Add(new MidiEvent.NoteOn(newTick, noteOn.MidiNote, newVelocity));
                    }
                    else
                    {
                        result.Add(evt);
                    }

                    noteIndex++;
                    break;
                }
                case MidiEvent.NoteOff noteOff:
                {
                    // A NoteOff with no stored offset keeps its tick, though it is still emitted
                    // as a new event.
                    var offset = 0L;
                    if (noteOffTickOffsets.TryGetValue(noteOff.MidiNote, out var stack) && stack.Count > 0)
                    {
                        offset = stack.Pop();
                    }

                    var newTick = Math.Max(0L, noteOff.Tick + offset);
                    result.Add(new MidiEvent.NoteOff(newTick, noteOff.MidiNote));
                    break;
                }
                default:
                    result.Add(evt);
                    break;
            }
        }

        return result;
    }
}
