/*
 * Stores timed chord events and a named pattern that collects them. Events stay in insertion
 * order, and EventsOrdered sorts a copy by start tick without changing that stored order. Nothing
 * checks that events fit within LengthTicks.
 */
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using System.Linq;

namespace Tortarix.Sequencer.Guitar;

public readonly record struct ChordEvent(Chord Chord, long StartTick, long DurationTicks, bool IsSingleNote = false)
{
    public long EndTick => StartTick + DurationTicks;
}

public sealed class ChordPattern
{
    private readonly System.Collections.Generic.List<ChordEvent> _events = new();
    public System.Collections.Generic.IReadOnlyList<ChordEvent> Events => _events;
    public long LengthTicks { get; set; }
    public string Name { get; set; }

    public ChordPattern(string name = "New Chord Pattern") => Name = name;

    public void AddChord(ChordEvent e) => _events.Add(e);
    /// <summary>
    /// Uses record value equality, so this removes the first stored event that equals e in every
    /// field, or does nothing if none does.
    /// </summary>
    public void RemoveChord(ChordEvent e) => _events.Remove(e);
    public System.Collections.Generic.IEnumerable<ChordEvent> EventsOrdered() => _events.OrderBy(e => e.StartTick);
}
