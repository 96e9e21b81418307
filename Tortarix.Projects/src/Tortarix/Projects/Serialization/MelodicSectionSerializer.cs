/*
 * Saves and loads melodic patterns as flat lists of note records. Each record keeps the MIDI
 * number, timing, velocity and articulation name. The per-note VelocityManual flag is read from
 * the pattern's property store by event index. On load, notes are added back in saved order, and
 * the flag is written against the index of the note just added.
 */
using System.Linq;
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;


namespace Tortarix.Projects.Serialization;

/// <summary>
/// Melodic (synth / bass / loop) section serializer — owns the
/// <see cref="MelodicSectionData"/> schema: the note-event list (pitch on
/// the wire, plus the artistic per-note copies of the enriched events).
/// Velocity-manual flags round-trip through <see cref="NoteProperties.VelocityManual"/>.
/// </summary>
internal sealed class MelodicSectionSerializer : ISectionSerializer
{
    public string Discriminator => "Melodic";
    public Type PatternType => typeof(Pattern);
    public Type DataType => typeof(MelodicSectionData);

    public InstrumentSectionData Serialize(ITrackPattern pattern)
    {
        var mp = (Pattern)pattern;
        return new MelodicSectionData(
            mp.Name,
            mp.LengthTicks,
            mp.Events.Select((e, i) => new NoteEventDto(
                e.Note.MidiNote, e.StartTick, e.DurationTicks, e.Velocity, e.Articulation?.ToString(),
                mp.Properties.Get<bool>(i, NoteProperties.VelocityManual, false)))
              .ToList());
    }

    public ITrackPattern Deserialize(InstrumentSectionData data)
    {
        var md = (MelodicSectionData)data;
        var pattern = new Pattern(md.Name, md.LengthTicks);
        foreach (var n in md.Events ?? new List<NoteEventDto>())
        {
            Articulation? art = null;
            // A null or unknown articulation name loads as no articulation instead of failing the
            // load.
            if (n.Articulation is not null && Enum.TryParse<Articulation>(n.Articulation, out var a))
                art = a;
            pattern.AddNote(new NoteEvent(Note.FromMidi(n.MidiNote), n.StartTick, n.DurationTicks, n.Velocity, art));
            // The flag is set only when true, and against the last index in Events after the add.
            // Unflagged notes keep the store's default.
            if (n.VelocityManual)
                pattern.Properties.Set(pattern.Events.Count - 1, NoteProperties.VelocityManual, true);
        }
        return pattern;
    }
}
