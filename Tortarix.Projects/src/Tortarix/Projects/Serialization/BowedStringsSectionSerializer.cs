/*
 * Saves and loads bowed-string patterns under "BowedStrings". Each stroke becomes a record holding
 * its start, direction, notes, transitions, dynamic envelope and effects, with every enum written
 * as its name. Loading parses those names back with fallbacks, so an unrecognised name degrades a
 * value instead of aborting the load.
 */
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;

namespace Tortarix.Projects.Serialization;

internal sealed class BowedStringsSectionSerializer : ISectionSerializer
{
    public string Discriminator => "BowedStrings";
    public Type PatternType => typeof(BowedStringsPattern);
    public Type DataType    => typeof(BowedStringsSectionData);

    public InstrumentSectionData Serialize(ITrackPattern pattern)
    {
        var bs = (BowedStringsPattern)pattern;
        var strokes = bs.Strokes.Select(st => new BowStrokeDto(
            st.StartTick, st.Direction.ToString(),
            st.Notes.Select(n => new NoteEventDto(n.MidiNote, n.StartTick, n.DurationTicks, n.Velocity)).ToList(),
            st.Transitions.Select(t => t.ToString()).ToList(),
            st.Dynamics.Start.ToString(), st.Dynamics.End.ToString(), st.Dynamics.Curve.ToString(),
            st.Effects.Any(e => e != Tortarix.Sequencer.Midi.NoteEffect.None)
                ? st.Effects.Select(e => e.ToString()).ToList() : null)).ToList();
        return new BowedStringsSectionData(bs.Name, bs.LengthTicks, strokes, bs.ToneColor.ToString());
    }

    public ITrackPattern Deserialize(InstrumentSectionData data)
    {
        var dto = (BowedStringsSectionData)data;
        var bs = new BowedStringsPattern(dto.Name, dto.LengthTicks);
        // A missing or unrecognised tone color leaves the pattern's own default tone color in
        // place.
        if (dto.ToneColor is not null && Enum.TryParse<BowToneColor>(dto.ToneColor, out var bt))
            bs.ToneColor = bt;
        foreach (var s in dto.Strokes ?? new())
        {
            var st = new BowStroke { StartTick = s.StartTick };
            // Unparseable names fall back to DownBow, MP and Linear rather than failing the
            // load.
            st.Direction = Enum.TryParse<BowDirection>(s.Direction, out var dir) ? dir : BowDirection.DownBow;
            st.Dynamics = new DynamicEnvelope
            {
                Start = Enum.TryParse<DynamicLevel>(s.DynamicStart, out var ds) ? ds : DynamicLevel.MP,
                End = Enum.TryParse<DynamicLevel>(s.DynamicEnd, out var de) ? de : DynamicLevel.MP,
                Curve = Enum.TryParse<Sequencer.Wind.DynamicCurve>(s.DynamicCurve, out var dc) ? dc : Sequencer.Wind.DynamicCurve.Linear
            };
            // Notes go in before the transition and effect loops, which cap their index at the
            // stroke's own Transitions and Effects counts, so stored entries beyond those counts
            // are dropped.
            foreach (var n in s.Notes) st.AddNote(new NoteEvent(Tortarix.Theory.Core.Note.FromMidi(n.MidiNote),
                n.StartTick, n.DurationTicks, n.Velocity));
            for (int i = 0; i < s.Transitions.Count && i < st.Transitions.Count; i++)
                if (Enum.TryParse<BowingStyle>(s.Transitions[i], out var bs2)) st.SetTransition(i, bs2);
            if (s.Effects is not null)
                for (int i = 0; i < s.Effects.Count && i < st.Effects.Count; i++)
                    if (Enum.TryParse<Tortarix.Sequencer.Midi.NoteEffect>(s.Effects[i], out var fx)) st.SetEffect(i, fx);
            bs.Strokes.Add(st);
        }
        return bs;
    }
}
