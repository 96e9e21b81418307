/*
 * Turns a list of bow strokes into one list of MIDI events sorted by tick. Each stroke contributes
 * three kinds of event. First, an expression-controller curve sampled from its dynamic envelope.
 * Second, one note per stroke note: its velocity is scaled by the envelope at the note's position
 * and by the section volume, then reshaped by BowTransitionResolver from the bow transitions going
 * into and out of it. Third, an optional vibrato or glissando event per note. ToneColor picks a
 * single articulation for every note, and Clone and Transpose hand the work to each stroke.
 */
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;

namespace Tortarix.Sequencer.BowedStrings;
using Articulation = Tortarix.Sequencer.Midi.Articulation;

public sealed class BowedStringsPattern : ITrackPattern
{
    /// <summary>
    /// MIDI controller numbers: 11 is Expression and 1 is the modulation wheel.
    /// </summary>
    private const byte ExpressionCC = 11;
    private const byte ModWheelCC = 1;
    private const byte VibratoDepth = 64;
    /// <summary>
    /// Signed pitch-bend offset where 0 is the centre; each glissando starts here and climbs back
    /// to 0.
    /// </summary>
    private const short GlissandoBendStart = -4096;

    public BowedStringsPattern(string name, long lengthTicks) { Name = name; LengthTicks = lengthTicks; }

    public List<BowStroke> Strokes { get; } = new();
    public BowToneColor ToneColor { get; set; }

    public string Name { get; set; }
    public long LengthTicks { get; set; }

    public ITrackPattern Clone()
    {
        var clone = new BowedStringsPattern(Name, LengthTicks) { ToneColor = ToneColor };
        foreach (var s in Strokes) clone.Strokes.Add(s.Clone());
        return clone;
    }

    public void Transpose(int semitones)
    {
        foreach (var s in Strokes) s.Transpose(semitones);
    }

    public IReadOnlyList<MidiEvent> BuildMidiEvents(float sectionVolume = 1f)
    {
        // An empty pattern returns the shared empty array without allocating.
        if (Strokes.Count == 0) return Array.Empty<MidiEvent>();

        var result = new List<MidiEvent>();
        var articulation = MapToneColor(ToneColor);

        foreach (var stroke in Strokes) EmitStroke(stroke, articulation, sectionVolume, result);

        // Events are appended stroke by stroke, so ticks interleave across strokes and must be
        // sorted. OrderBy is a stable sort, so events on the same tick keep their emission order,
        // with the expression CC ahead of the note it shapes.
        result = result.OrderBy(e => e.Tick).ToList();
        return result;
    }

    /// <summary>Per-stroke sample of the stroke's dynamic envelope into
    /// CC#11 curve events, one every 240 ticks (at least one).</summary>
    private static void EmitExpressionCurve(BowStroke stroke, long strokeDuration,
                                            List<MidiEvent> result)
    {
        byte startCC = DynamicEnvelope.LevelToCC2(stroke.Dynamics.Start);
        byte endCC = DynamicEnvelope.LevelToCC2(stroke.Dynamics.End);
        result.Add(new MidiEvent.ControlChange(stroke.StartTick, ExpressionCC, startCC));
        // A flat envelope needs only the start value, so no curve is sampled.
        if (startCC == endCC)
        {
            return;
        }

        const long targetSpacing = 240L;
        // Integer division picks the sample count. A 1000-tick stroke gives 4 samples at +250,
        // +500, +750 and +1000. A 100-tick stroke gives 0, which is raised to 1, a single sample
        // at the end.
        int steps = (int)(strokeDuration / targetSpacing);
        if (steps < 1) steps = 1;

        for (int i = 1; i <= steps; i++)
        {
            float linearT = (float)i / steps;
            byte cc = (byte)(startCC + (endCC - startCC) * stroke.Dynamics.CurveAdjust(linearT));
            long tick = stroke.StartTick + (long)(strokeDuration * ((double)i / steps));
            // When EndTick is at or before StartTick, the duration was forced to 1, so the
            // computed tick would pass EndTick; it is clamped back.
            if (tick > stroke.EndTick) tick = stroke.EndTick;
            result.Add(new MidiEvent.ControlChange(tick, ExpressionCC, cc));
        }
    }

    /// <summary>A note's tone effect at its start tick/duration.</summary>
    private static void EmitNoteEffect(NoteEffect effect, long startTick, long duration,
                                       List<MidiEvent> result)
    {
        switch (effect)
        {
            case NoteEffect.Vibrato:
                result.Add(new MidiEvent.ControlChange(startTick, ModWheelCC, VibratoDepth));
                // The mod wheel is reset at the note's end (never past its written length), so
                // vibrato does not spread to the next note.
                result.Add(new MidiEvent.ControlChange(startTick + duration, ModWheelCC, 0));
                break;
            case NoteEffect.Glissando:
                // Rise from below the played pitch into it over the first quarter of
                // the note.
                const int glisSteps = 4;
                // The glide covers a quarter of the note and lasts at least one tick. For a
                // 480-tick note the glide is 120 ticks, and five bends go out at +0, +30, +60, +90
                // and +120 with values -4096, -3072, -2048, -1024 and 0.
                long glisDuration = Math.Max(1, duration / glisSteps);
                for (int s = 0; s <= glisSteps; s++)
                {
                    float progress = s / (float)glisSteps;
                    short bend = (short)(GlissandoBendStart * (1f - progress));
                    long tick = startTick + (long)(glisDuration * progress);
                    result.Add(new MidiEvent.PitchBend(tick, bend));
                }
                break;
        }
    }

    private static void EmitStroke(BowStroke stroke, Articulation articulation, float sectionVolume, List<MidiEvent> result)
    {
        var notes = stroke.Notes;
        if (notes.Count == 0) return;

        long strokeDuration = stroke.EndTick - stroke.StartTick;
        // A zero or negative stroke length becomes 1, so the division in note progress and the
        // curve spacing never divides by zero.
        if (strokeDuration <= 0) strokeDuration = 1;

        EmitExpressionCurve(stroke, strokeDuration, result);

        var env = stroke.Dynamics;

        for (int i = 0; i < notes.Count; i++)
        {
            var note = notes[i];
            // This is the note's position within the stroke as a fraction. For a stroke spanning
            // 0..960, a note at 480 gives 0.5; a note placed before the stroke start gives a
            // negative value.
            float noteProgress = strokeDuration > 0 ? (float)(note.StartTick - stroke.StartTick) / strokeDuration : 0f;

            float envelopeLevel = env.Sample(noteProgress);
            // For example, 0.8 × envelope 0.5 × section volume 1 gives 0.4. The floor of 0.01
            // keeps a silent envelope from producing a zero-velocity note.
            float velocity = Math.Clamp((note.Velocity * envelopeLevel) * sectionVolume, 0.01f, 1f);

            // Note i's bow transition is transitions[i - 1] going in and
            // transitions[i] going out.
            var playback = BowTransitionResolver.Resolve(
                velocity,
                note.DurationTicks,
                articulation,
                i > 0 && i - 1 < stroke.Transitions.Count ? stroke.Transitions[i - 1] : null,
                i < stroke.Transitions.Count ? stroke.Transitions[i] : null);

            // The note carries the resolver's velocity, duration and articulation, not the raw
            // note values.
            result.Add(new MidiEvent.Note(note.StartTick, note.MidiNote, playback.Velocity, playback.Duration, playback.Articulation));

            // Effects line up with notes by index, so notes past the end of Effects get none. The
            // effect length is the shorter of the resolved and written durations, so the vibrato
            // reset never falls past either.
            if (i < stroke.Effects.Count) EmitNoteEffect(stroke.Effects[i], note.StartTick, Math.Min(playback.Duration, note.DurationTicks), result);
        }
    }

    /// <summary>
    /// Any value not listed falls back to Sustain, the same result as Arco.
    /// </summary>
    private static Articulation MapToneColor(BowToneColor color) => color switch
    {
        BowToneColor.Arco => Articulation.Sustain,
        BowToneColor.SulPonticello => Articulation.SulPonticello,
        BowToneColor.SulTasto => Articulation.SulTasto,
        BowToneColor.Tremolo => Articulation.Tremolo,
        BowToneColor.Pizzicato => Articulation.Pizzicato,
        BowToneColor.Harmonics => Articulation.Harmonic,
        BowToneColor.ColLegno => Articulation.ColLegno,
        _ => Articulation.Sustain,
    };
}
