using Tortarix.Sequencer.Midi;

namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// Post-processing stage that ensures Legato notes overlap with the next note's start.
/// This creates a smooth transition between notes by extending the current note's
/// duration past the next note's attack by a fixed 20 ticks.
/// </summary>
public static class LegatoOverlapPostProcessor
{
    /// <summary>
    /// Applies legato overlap to the given MIDI events.
    /// Extends Legato notes to overlap with the next note's start by a small amount.
    /// </summary>
    public static IReadOnlyList<MidiEvent> Apply(IReadOnlyList<MidiEvent> events)
    {
        // The input list itself is returned for empty or single-note input. Otherwise a new list
        // is built.
        if (events.Count == 0)
            return events;

        // Collect the sorted start ticks of all notes
        var startTicks = events
            .OfType<MidiEvent.Note>()
            .Select(n => n.Tick)
            .OrderBy(t => t)
            .ToArray();

        // With fewer than two notes there is no later note to overlap.
        if (startTicks.Length < 2)
            return events; // No overlap needed for single or no notes

        var result = new List<MidiEvent>(events.Count);

        foreach (var evt in events)
        {
            // Only Note events are changed. All other events are copied unchanged, keeping their
            // original order.
            if (evt is MidiEvent.Note note && note.Articulation == Midi.Articulation.Legato)
            {
                // Find the next note's start tick
                var nextStartTick = FindNextStartAfter(startTicks, note.Tick);

                if (nextStartTick != null)
                {
                    // Extend the legato note 20 ticks past the next note's start
                    long overlapTick = nextStartTick.Value + 20;

                    // Notes are only ever lengthened. For example, a note from 0 to 1000 with the
                    // next start at 480 gets 500 as its target and stays unchanged.
                    if (overlapTick > note.EndTick)
                    {
                        long newDuration = overlapTick - note.Tick;
                        result.Add(note with { DurationTicks = newDuration });
                        continue;
                    }
                }
            }

            // No modification needed (either not Legato or no next note or already extended)
            result.Add(evt);
        }

        return result;
    }

    /// <summary>
    /// Finds the smallest start tick that is strictly greater than the given tick.
    /// </summary>
    private static long? FindNextStartAfter(long[] sortedStarts, long tick)
    {
        for (int i = 0; i < sortedStarts.Length; i++)
        {
            if (sortedStarts[i] > tick)
                return sortedStarts[i];
        }

        return null;
    }
}
