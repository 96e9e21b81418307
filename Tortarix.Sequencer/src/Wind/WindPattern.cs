using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Wind;
using Articulation = Tortarix.Sequencer.Midi.Articulation;

/// <summary>
/// Wind track pattern — an ordered sequence of articulated phrases.
/// The first-class wind content model for the step sequencer.
/// </summary>
public sealed class WindPattern : ITrackPattern
{
    private const byte BreathCC = 2; // CC2 = Breath Control
    /// <summary>
    /// Added only when the outgoing transition is a slur, so the note still sounds as the next one
    /// starts.
    /// </summary>
    private const int SlurOverlapTicks = 10; // overlap into the next note for slurs
    /// <summary>
    /// Taken off the note for Separate and Accent outgoing transitions; a note shorter than this is
    /// clipped to 1 tick.
    /// </summary>
    private const int TongueGapTicks = 60; // discernible gap for separate tonguing
    private const float AccentMultiplier = 1.3f; // 30% louder for accented notes

    public WindPattern(string name, long lengthTicks)
    {
        Name = name;
        LengthTicks = lengthTicks;
    }

    /// <summary>Note content as ordered phrases.</summary>
    public List<WindPhrase> Phrases
    {
        get;
    } = [];

    /// <summary>Articulation approach for this wind part.</summary>
    public ToneMode ToneMode { get; set; }

    /// <summary>Display name.</summary>
    public string Name { get; set; }

    /// <summary>Length in MIDI ticks (1 bar = 1920 ticks in 4/4).</summary>
    public long LengthTicks { get; set; }

    public ITrackPattern Clone()
    {
        var copy = new WindPattern(Name, LengthTicks) { ToneMode = ToneMode };
        foreach (var phrase in Phrases)
            copy.Phrases.Add(phrase.Clone());
        // MidiEvent.PitchBend items are added as they are, so the copy and the source hold the
        // same event objects.
        foreach (var be in BendEvents)
            copy.BendEvents.Add(be);
        return copy;
    }

    /// <summary>Precomposed pitch-bend curve events (e.g. 2-bar auto-bend).
    /// These are included in <see cref="BuildMidiEvents"/> as ordinary section events.</summary>
    public List<MidiEvent.PitchBend> BendEvents
    {
        get;
    } = [];

    public void Transpose(int semitones)
    {
        foreach (var phrase in Phrases)
            phrase.Transpose(semitones);
    }

    /// <summary>
    /// Generate MIDI events from this wind pattern using the given transport mode.
    /// Per-note articulation is determined by phrase transition types, with pattern
    /// ToneMode as the base articulation. Phrase-level CC2 breath curves prime the
    /// receiver before each note group.
    /// </summary>
    /// <param name="sectionVolume">Optional section-volume multiplier trimming every note velocity.</param>
    public IReadOnlyList<MidiEvent> BuildMidiEvents(float sectionVolume = 1f)
    {
        if (Phrases.Count == 0)
            return [];

        var result = new List<MidiEvent>();
        var baseArticulation = MapToneMode(ToneMode);

        foreach (var phrase in Phrases)
            EmitPhrase(phrase, baseArticulation, sectionVolume, result);

        // Precomposed pitch-bend curves (e.g. 2-bar auto-bend) — merge into the timeline
        foreach (var be in BendEvents)
            result.Add(be);

        // Breath ramps, notes and bends are added phrase by phrase, so this sort builds the single
        // time-ordered timeline.
        result.Sort(static (a, b) => a.Tick.CompareTo(b.Tick));
        return result;
    }

    /// <summary>Emit a CC2 breath-control ramp from the phrase dynamic envelope.
    /// Sets the phrase start level, then ramps to the end level over the phrase using
    /// evenly-spaced points adjusted by the envelope's curve function.</summary>
    private static void EmitBreathCurve(WindPhrase phrase, long phraseDuration,
        List<MidiEvent> result)
    {
        byte startLevel = DynamicEnvelope.LevelToCC2(phrase.Dynamics.Start);
        byte endLevel = DynamicEnvelope.LevelToCC2(phrase.Dynamics.End);

        // Set the starting level at the beginning of the phrase
        result.Add(new MidiEvent.ControlChange(
            phrase.StartTick, BreathCC, startLevel));

        // If start == end, no ramp needed
        if (startLevel == endLevel)
            return;

        // Ramp interval: one step per eighth note (~240 ticks) keeps data lean
        int stepCount = (int)(phraseDuration / 240L);
        // Phrases shorter than an eighth note still get one ramp point, which sets the end level
        // at the phrase end.
        if (stepCount < 1)
            stepCount = 1;

        for (int i = 1; i <= stepCount; i++)
        {
            float fraction = (float)i / stepCount;
            // The curve output stays between 0 and 1, so the value stays between the two levels
            // and fits a byte; for example mf (90) to ff (127) on a linear curve halfway gives
            // 108.
            byte cc = (byte)(startLevel + (endLevel - startLevel) * phrase.Dynamics.CurveAdjust(fraction));
            // With 960 ticks there are 4 points, at +240, +480, +720 and +960; the last lands on
            // the phrase end.
            long tick = phrase.StartTick + (long)(phraseDuration * ((double)i / stepCount));
            if (tick > phrase.EndTick)
                tick = phrase.EndTick;
            result.Add(new MidiEvent.ControlChange(tick, BreathCC, cc));
        }
    }

    /// <summary>Emit note events for a single phrase, with transitions driving per-note articulation.
    /// CC2 breath events are emitted before the first note of the phrase, and per-note velocities
    /// are scaled by the phrase dynamic envelope.</summary>
    private static void EmitPhrase(
        WindPhrase phrase,
        Articulation baseArticulation,
        float sectionVolume,
        List<MidiEvent> result)
    {
        var notes = phrase.Notes;
        if (notes.Count == 0) return;

        long phraseDuration = phrase.EndTick - phrase.StartTick;
        // Keeps the note-fraction and ramp divisions from being by zero when the notes end at or
        // before StartTick.
        if (phraseDuration <= 0) phraseDuration = 1;

        // Emit breath curve CC2 events before the first note
        EmitBreathCurve(phrase, phraseDuration, result);

        for (int i = 0; i < notes.Count; i++)
        {
            var note = notes[i];

            // Compute dynamic envelope multiplier based on position within phrase
            float noteFraction = phraseDuration > 0
                ? (float)(note.StartTick - phrase.StartTick) / phraseDuration
                : 0f;
            float dynamicMul = phrase.Dynamics.Sample(noteFraction);

            float velocity = note.Velocity;
            long duration = note.DurationTicks;

            // Apply the dynamic envelope and section volume
            velocity = Math.Clamp(velocity * dynamicMul * sectionVolume, 0.01f, 1.0f);

            // Determine articulation for this note
            Articulation articulation = baseArticulation;
            // Transitions can be fewer than notes, so an index past them leaves the base
            // articulation from ToneMode.
            if (i > 0 && (i - 1) < phrase.Transitions.Count)
            {
                var transition = phrase.Transitions[i - 1];
                switch (transition)
                {
                    case WindArticulationType.Slur:
                        // Notes join into one continuous line
                        articulation = Articulation.Legato;
                        break;

                    case WindArticulationType.Accent:
                        // Accented attack: 30% louder than normal
                        velocity = Math.Clamp(velocity * AccentMultiplier, 0.01f, 1.0f);
                        break;

                    case WindArticulationType.Glissando:
                        // Glissando: halve the note length
                        duration = Math.Max(1, duration / 2);
                        break;
                }
            }

            // The outgoing transition shapes this note's release: slurs overlap
            // the next note, tongued transitions leave a gap before it
            if (i < phrase.Transitions.Count)
            {
                switch (phrase.Transitions[i])
                {
                    // An outgoing glissando leaves the note length as it is, so it neither
                    // overlaps nor leaves a gap.
                    case WindArticulationType.Glissando:
                        break;

                    case WindArticulationType.Slur:
                        duration += SlurOverlapTicks;
                        break;

                    case WindArticulationType.Tongue:
                    case WindArticulationType.Accent:
                        // Accent as an outgoing transition shortens this note, and as an incoming
                        // one makes the next note louder.
                        duration = Math.Max(1, duration - TongueGapTicks);
                        break;
                }
            }

            result.Add(new MidiEvent.Note(
                note.StartTick,
                note.MidiNote,
                velocity,
                duration,
                articulation));
        }
    }

    private static Articulation MapToneMode(ToneMode mode) => mode switch
    {
        ToneMode.Full => Articulation.Sustain,
        ToneMode.Subtone => Articulation.Subtone,
        ToneMode.Muted => Articulation.Mute,
        ToneMode.Flutter => Articulation.Flutter,
        _ => Articulation.Sustain,
    };
}
