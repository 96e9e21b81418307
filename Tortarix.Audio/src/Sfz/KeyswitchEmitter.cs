using System.Linq;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Audio.Sfz;

// Injects keyswitch NoteOn events before Notes when the articulation changes.
//
// Simple injection rule:
//   Whenever a Note's articulation maps to a *different* key than the previous
//   Note's articulation, insert a keyswitch NoteOn at tick = note_tick − lead.
//   If articulations match, skip — no need to toggle.
public static class KeyswitchEmitter
{
    // Lead time before the Note in PPQ ticks.
    private const long KeyswitchLeadTicks = 1;

    public static IReadOnlyList<MidiEvent> Process(
        IReadOnlyList<MidiEvent> events,
        ArticulationMap map)
    {
        // Returns the input list itself, not a copy.
        if (!map.HasKeyswitches)
            return events; // no keyswitch maps → pass-through untouched

        // Can't iterate-and-mutate in place, so build a fresh list.
        var output = new List<MidiEvent>(events.Count + 8);
        // -1 matches no valid key, so the first Note with a mapped keyswitch always gets one.
        int previousKs = -1;

        foreach (MidiEvent ev in events)
        {
            if (ev is MidiEvent.Note n)
            {
                int ks = map.GetKeyswitch(n.Articulation);
                // A negative key means the articulation has no keyswitch. previousKs stays
                // unchanged, so the next mapped Note is compared against the last key actually
                // emitted.
                if (ks != previousKs && ks >= 0)
                {
                    // Inject. Use max(0, …) so we never go below tick 0.
                    long ksTick = System.Math.Max(0L, n.Tick - KeyswitchLeadTicks);
                    // This is added before the Note. When the clamp makes ksTick equal the Note's
                    // tick (a Note at tick 0), the stable sort keeps the keyswitch first.
                    output.Add(new MidiEvent.NoteOn(ksTick, ks, 1.0f));
                    previousKs = ks;
                }
            }

            output.Add(ev);
        }

        // Sort by tick — keyswitches may land before events that precede them
        // in the list. A stable sort keeps the original order of same-tick events.
        return output.OrderBy(e => e.Tick).ToList();
    }
}
