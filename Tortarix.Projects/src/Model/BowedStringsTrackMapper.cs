/*
 * Converts bowed-string patterns to ToneStrokeSet documents and back, storing the direction,
 * dynamics, bowing styles, effects and tone colour as enum names. Reading is lenient. A name that
 * fails to parse either falls back to a fixed default or leaves that slot unchanged, so nothing
 * throws.
 */
using App.Json;
using Tortarix;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;
using Tortarix.Theory.Core;

namespace Model;

/// <summary>
/// Mapper for bowed strings track-specific DTOs.
/// </summary>
internal sealed class BowedStringsTrackMapper : ITrackPatternBinding
{
    public string Name => "BowedStrings";
    public Type ModelType => typeof(BowedStringsPattern);
    public Type ValueType => typeof(ToneStrokeSet);

    public Node FromTrackPattern(ITrackPattern pattern)
    {
        var p = (BowedStringsPattern)pattern;
        var strokes = p.Strokes.Select(s =>
        {
            // Effects are written only when at least one differs from None. Otherwise the list is
            // null, and reading skips a null list.
            var hasEffects = s.Effects.Any(e => e != NoteEffect.None);
            return new JobRecord(
                s.StartTick,
                s.Direction.ToString(),
                s.Notes.Select(n => new NoteEvent3(n.MidiNote, n.StartTick, n.DurationTicks, n.Velocity, null, false)).ToList(),
                s.Transitions.Select(t => t.ToString()).ToList(),
                s.Dynamics.Start.ToString(),
                s.Dynamics.End.ToString(),
                s.Dynamics.Curve.ToString(),
                hasEffects ? s.Effects.Select(e => e.ToString()).ToList() : null);
        }).ToList();
        return new ToneStrokeSet(p.Name, p.LengthTicks, strokes, p.ToneColor.ToString());
    }

    public ITrackPattern? ToTrackPattern(Node dto)
    {
        var d = (ToneStrokeSet)dto;
        var pattern = new BowedStringsPattern(d.Name, d.Tick);
        // A null or unknown colour keeps the pattern's own default.
        if (d.ToneColor is not null && Enum.TryParse<BowToneColor>(d.ToneColor, out var tc))
            pattern.ToneColor = tc;
        foreach (var sd in d.Strokes ?? [])
        {
            var stroke = new BowStroke { StartTick = sd.Id };
            // Enum.TryParse matches member names case-sensitively, and numeric strings also parse.
            // A null name becomes an empty string, which never parses, so the stroke falls back to
            // Down.
            stroke.Direction = Enum.TryParse<BowDirection>(sd.Name ?? "", out var dirEnum) ? dirEnum : BowDirection.Down;
            // Each dynamic level falls back to MezzoForte and the curve to Linear independently,
            // so one bad field does not reset the others.
            stroke.Dynamics = new DynamicEnvelope
            {
                Start = Enum.TryParse<DynamicLevel>(sd.Owner ?? "", out var dlStart)
                    ? dlStart
                    : DynamicLevel.MezzoForte,
                End = Enum.TryParse<DynamicLevel>(sd.Path ?? "", out var dlEnd)
                    ? dlEnd
                    : DynamicLevel.MezzoForte,
                Curve = Enum.TryParse<DynamicCurve>(sd.Note ?? "", out var dynCurve)
                    ? dynCurve
                    : DynamicCurve.Linear
            };
            foreach (var n in sd.Steps)
                stroke.AddNote(new NoteEvent(Note.FromMidi(n.Channel), n.StartTick, n.LengthTicks, n.Velocity));
            // This loop runs after the notes are added. Tags past the stroke's current Transitions
            // count are dropped, and an unparsable tag leaves that transition unchanged.
            for (var ti = 0; ti < sd.Tags.Count && ti < stroke.Transitions.Count; ti++)
                if (Enum.TryParse<BowingStyle>(sd.Tags[ti], out var bs))
                    stroke.SetTransition(ti, bs);
            // Uses the same bounded, per-slot parsing as transitions, guarded against the null
            // list the writer stores when no effect is set.
            if (sd.Effects is not null)
                for (var ei = 0; ei < sd.Effects.Count && ei < stroke.Effects.Count; ei++)
                    if (Enum.TryParse<NoteEffect>(sd.Effects[ei], out var eff))
                        stroke.SetEffect(ei, eff);
            pattern.Strokes.Add(stroke);
        }
        return pattern;
    }
}
