/*
 * Converts the melodic MIDI pattern to a Marker holding its name, length and note records, and
 * back. The manual-velocity flag lives in the pattern's property bag, keyed by event index. It is
 * therefore written alongside each note and restored by index after each note is added.
 */
using App.Json;
using Formatting;
using Tortarix;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Model;

/// <summary>Converter for the melodic/bass-line MIDI <see cref="Pattern"/>.</summary>
/// <remarks>Serializes note events (pitch, start, duration, velocity, articulation) and the manual-velocity property bag.</remarks>
internal sealed class PatternAdapter : ITrackPatternBinding
{
    public string Name => StringTable.DecodedString140();

    public Type ModelType => typeof(Pattern);

    public Type ValueType => typeof(Marker);

    public Node FromTrackPattern(ITrackPattern pattern)
    {
        var p = (Pattern)pattern;
        // The Select index i links each note to its slot in the property bag.
        var events = p.Events.Select((n, i) => new NoteEvent3(
            n.Note.MidiNote,
            n.StartTick,
            n.DurationTicks,
            n.Velocity,
            n.Articulation?.ToString(),
            p.Properties.Get<bool>(i, NoteProperties.VelocityManual))).ToList();

        return new Marker(p.Name, p.LengthTicks, events);
    }

    public ITrackPattern ToTrackPattern(Node node)
    {
        var dto = (Marker)node;
        var p = new Pattern(dto.Resolve(), dto.GetPosition());
        foreach (var e in (dto.Events ?? new List<NoteEvent3>()))
        {
            // A missing or unrecognised articulation name leaves the note without an articulation.
            Articulation? art = null;
            if (e.GetLabel() != null && Enum.TryParse<Articulation>(e.GetLabel(), out var parsed))
            {
                art = parsed;
            }

            p.AddNote(new NoteEvent(
                Tortarix.Theory.Core.Note.FromMidi(e.GetChannel()),
                e.GetStartTick(),
                e.GetLengthTicks(),
                e.GetVelocity(),
                art));
            // The flag is set at index Events.Count - 1, the last position in the event list once
            // AddNote has run.
            if (e.GetLocked())
            {
                p.Properties.Set<bool>(p.Events.Count - 1, NoteProperties.VelocityManual, true);
            }
        }

        return p;
    }
}
