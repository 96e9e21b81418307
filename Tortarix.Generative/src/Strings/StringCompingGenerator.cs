/*
 * Builds a bowed-strings comping pattern from a chord progression, choosing the strokes either
 * from a declarative preset or from a fixed style. Both entry points first voice the whole
 * progression into four registers through StringVoicingHelper. The builder for the chosen mode
 * then reads that voicing table as voicings[chordIndex][voiceIndex] and appends BowStroke objects
 * to the shared pattern. Stroke, note and velocity timing are hard-coded tick counts (120, 240,
 * 480, 1200) set inside each builder, and the optional Random only affects velocities.
 */
using System.Collections.Immutable;
using Tortarix.Genre;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Strings;

/// <summary>
/// Generates string comping patterns with multiple styles and dynamic expression.
/// </summary>
public static class StringCompingGenerator
{
    /// <summary>
    /// Sets the inner size of every voicing array, so each builder loops voices 0 to 3, and the
    /// ostinato treats index 3 as the top line.
    /// </summary>
    private const int VoiceCount = 4; // SATB for violins/violas

    /// <summary>
    /// Generates a comping pattern using a declarative <see cref="StringCompingPreset"/>.
    /// </summary>
    /// <param name="chords">The harmonic progression.</param>
    /// <param name="preset">The comping preset defining rhythm, degrees, bowing, dynamics, and tone color.</param>
    /// <param name="lengthTicks">Target section length.</param>
    /// <param name="key">Musical key (optional, reserved for future use).</param>
    /// <param name="random">Random source for pitch selection and rhythm variation (optional).</param>
    /// <returns>The string comping pattern.</returns>
    public static BowedStringsPattern Generate(
        IReadOnlyList<HarmonicSlot> chords,
        StringCompingPreset preset,
        long lengthTicks,
        MusicalKey? key = null,
        Random? random = null)
    {
        // An empty progression returns a pattern with no strokes but still the requested length;
        // the builders below read chords[0] and would fail on an empty list.
        if (chords.Count == 0)
        {
            return new BowedStringsPattern("Strings", lengthTicks);
        }

        // The tone color comes from the preset's ToneMode here, unlike the style overload, which
        // sets it inside each switch case.
        var pattern = new BowedStringsPattern("Strings", lengthTicks)
        {
            ToneColor = MapToneMode(preset.ToneMode),
        };

        var voicings = StringVoicingHelper.VoiceChordProgression(chords, VoiceCount);
        // When no Random is passed, a fresh unseeded instance is created, so repeated calls give
        // different velocity jitter.
        var rng = random ?? new Random();

        // A preset without a rhythm falls back to one legato stroke per voice at a flat MF,
        // whatever its Degrees, Velocities or dynamics say.
        if (preset.Rhythm.IsDefaultOrEmpty)
        {
            BuildSustainedStrokes(chords, voicings, pattern, DynamicLevel.MF, DynamicLevel.MF, Sequencer.Wind.DynamicCurve.Linear);
        }
        else
        {
            BuildPresetStrokes(chords, voicings, preset, pattern, rng);
        }

        return pattern;
    }

    /// <summary>
    /// Generates a comping pattern using the specified style.
    /// </summary>
    /// <param name="chords">The harmonic progression.</param>
    /// <param name="style">The comping style.</param>
    /// <param name="lengthTicks">Target section length.</param>
    /// <param name="key">Musical key (optional, reserved for future use).</param>
    /// <param name="random">Random source for pitch selection and rhythm variation (optional).</param>
    /// <returns>The string comping pattern.</returns>
    public static BowedStringsPattern Generate(
        IReadOnlyList<HarmonicSlot> chords,
        StringCompingStyle style,
        long lengthTicks,
        MusicalKey? key = null,
        Random? random = null)
    {
        if (chords.Count == 0)
        {
            return new BowedStringsPattern("Strings", lengthTicks);
        }

        var pattern = new BowedStringsPattern("Strings", lengthTicks);

        var voicings = StringVoicingHelper.VoiceChordProgression(chords, VoiceCount);
        var rng = random ?? new Random();

        // Each style pairs a tone color with a stroke builder; Tremolo reuses the sustained
        // builder but with an MP-to-F exponential swell, and unknown values behave like
        // SustainedPad.
        switch (style)
        {
            case StringCompingStyle.SustainedPad:
                pattern.ToneColor = BowToneColor.Arco;
                BuildSustainedStrokes(chords, voicings, pattern, DynamicLevel.MF, DynamicLevel.MF, Sequencer.Wind.DynamicCurve.Linear);
                break;
            case StringCompingStyle.RhythmicStab:
                pattern.ToneColor = BowToneColor.Arco;
                BuildRhythmicStabStrokes(chords, voicings, pattern);
                break;
            case StringCompingStyle.Tremolo:
                pattern.ToneColor = BowToneColor.Tremolo;
                BuildSustainedStrokes(chords, voicings, pattern, DynamicLevel.MP, DynamicLevel.F, Sequencer.Wind.DynamicCurve.Exponential);
                break;
            case StringCompingStyle.PizzicatoRhythm:
                pattern.ToneColor = BowToneColor.Pizzicato;
                BuildPizzicatoStrokes(chords, voicings, pattern, rng);
                break;
            case StringCompingStyle.ArcoOstinato:
                pattern.ToneColor = BowToneColor.Arco;
                BuildOstinatoStrokes(chords, voicings, pattern, key);
                break;
            case StringCompingStyle.SwellPad:
                pattern.ToneColor = BowToneColor.Arco;
                BuildSwellStrokes(chords, voicings, pattern);
                break;
            default:
                pattern.ToneColor = BowToneColor.Arco;
                BuildSustainedStrokes(chords, voicings, pattern, DynamicLevel.MF, DynamicLevel.MF, Sequencer.Wind.DynamicCurve.Linear);
                break;
        }

        return pattern;
    }

    /// <summary>
    /// Holds the three lower voices as legato lines across the whole progression, and gives the top
    /// voice a repeating eighth-length figure inside each chord.
    /// </summary>
    private static void BuildOstinatoStrokes(
        IReadOnlyList<HarmonicSlot> chords,
        Note[][] voicings,
        BowedStringsPattern pattern,
        MusicalKey? key)
    {
        // The three lower voices hold the chord tones through the progression
        for (int voiceIdx = 0; voiceIdx < VoiceCount - 1; voiceIdx++)
        {
            // One stroke spans every chord for a given lower voice, starting at the first chord's
            // tick.
            var stroke = new BowStroke
            {
                StartTick = chords[0].StartTick,
                Direction = BowDirection.UpBow,
                Dynamics = new DynamicEnvelope { Start = DynamicLevel.MP, End = DynamicLevel.MP },
            };

            for (int i = 0; i < chords.Count; i++)
            {
                HarmonicSlot slot = chords[i];
                stroke.AddNote(new NoteEvent(voicings[i][voiceIdx], slot.StartTick, slot.DurationTicks, 0.6f));

                if (i > 0)
                {
                    // The transition between note i-1 and note i is set only after note i exists,
                    // so the first chord creates no transition.
                    stroke.SetTransition(i - 1, BowingStyle.Legato);
                }
            }

            pattern.Strokes.Add(stroke);
        }

        // The top voice plays a repeating four-note figure in the violin register
        for (int i = 0; i < chords.Count; i++)
        {
            HarmonicSlot slot = chords[i];
            ImmutableArray<PitchClass> pcs = slot.Chord.PitchClasses();
            // The figure stays in the octave chosen for the top voice of this chord, so it follows
            // the voice leading of the progression.
            int octave = voicings[i][3].Octave;

            // The figure reads chord tones 1, 2, 3, 2, with indexes clamped to the chord size: a
            // C-E-G triad gives C E G E, and a two-note chord gives the first tone, then the
            // second tone three times.
            var figure = new PitchClass[]
            {
                pcs[0],
                pcs[Math.Min(1, pcs.Length - 1)],
                pcs[Math.Min(2, pcs.Length - 1)],
                pcs[Math.Min(1, pcs.Length - 1)],
            };

            var stroke = new BowStroke
            {
                StartTick = slot.StartTick,
                Direction = i % 2 == 0 ? BowDirection.UpBow : BowDirection.DownBow,
                Dynamics = new DynamicEnvelope { Start = DynamicLevel.MP, End = DynamicLevel.MP },
            };

            long noteDur = 120;
            long cycleLen = noteDur * figure.Length;
            // Only whole 120-tick notes are placed: a 1000-tick slot gets notes at offsets 0 to
            // 840 and leaves the last 40 ticks empty.
            for (long t = slot.StartTick; t + noteDur <= slot.EndTick; t += noteDur)
            {
                // The offset within a 480-tick cycle selects the figure step, e.g. offset 600
                // gives 600 % 480 = 120, and 120 / 120 = 1.
                int idx = (int)((t - slot.StartTick) % cycleLen / noteDur);
                var nt = new Note(figure[idx], octave);
                stroke.AddNote(new NoteEvent(nt, t, noteDur, 0.7f));
            }

            // A slot shorter than 120 ticks yields no notes, and its empty stroke is dropped.
            if (stroke.Notes.Count > 0)
            {
                pattern.Strokes.Add(stroke);
            }
        }
    }

    /// <summary>
    /// Gives every voice and chord its own plucked stroke, with a 120-tick note every 240 ticks on
    /// the voiced pitch.
    /// </summary>
    private static void BuildPizzicatoStrokes(
        IReadOnlyList<HarmonicSlot> chords,
        Note[][] voicings,
        BowedStringsPattern pattern,
        Random rng)
    {
        // Plucked notes at a regular pulse with slight velocity variation
        for (int voiceIdx = 0; voiceIdx < VoiceCount; voiceIdx++)
        {
            for (int i = 0; i < chords.Count; i++)
            {
                HarmonicSlot slot = chords[i];
                Note pitch = voicings[i][voiceIdx];

                var stroke = new BowStroke
                {
                    StartTick = slot.StartTick,
                    Direction = BowDirection.UpBow,
                    Dynamics = new DynamicEnvelope { Start = DynamicLevel.MF, End = DynamicLevel.MF },
                };

                long step = 240;
                long nd = 120;
                // A note is placed only if all 120 ticks fit, so a 600-tick slot gets notes at
                // offsets 0, 240 and 480.
                for (long t = slot.StartTick; t + nd <= slot.EndTick; t += step)
                {
                    // The velocity falls somewhere from 0.7 up to just under 0.85, drawn per note.
                    float vel = 0.7f + (float)(rng.NextDouble() * 0.15);
                    stroke.AddNote(new NoteEvent(pitch, t, nd, vel));
                }

                if (stroke.Notes.Count > 0)
                {
                    pattern.Strokes.Add(stroke);
                }
            }
        }
    }

    /// <summary>
    /// Walks the preset rhythm through each chord separately for each voice, clipping the last note
    /// at the chord end; the rhythm index also selects the degree and velocity for each note.
    /// </summary>
    private static void BuildPresetStrokes(
        IReadOnlyList<HarmonicSlot> chords,
        Note[][] voicings,
        StringCompingPreset preset,
        BowedStringsPattern pattern,
        Random rng)
    {
        for (int voiceIdx = 0; voiceIdx < VoiceCount; voiceIdx++)
        {
            for (int i = 0; i < chords.Count; i++)
            {
                HarmonicSlot slot = chords[i];
                Note[] voicing = voicings[i];
                var stroke = new BowStroke
                {
                    StartTick = slot.StartTick,
                    Direction = i % 2 == 0 ? BowDirection.UpBow : BowDirection.DownBow,
                    Dynamics = new DynamicEnvelope
                    {
                        Start = preset.DynamicStart,
                        End = preset.DynamicEnd,
                        Curve = preset.DynamicCurve,
                    },
                };

                long t = slot.StartTick;
                // The rhythm restarts at its first value for every chord instead of continuing
                // across chord boundaries.
                int rhythmStep = 0;
                while (t < slot.EndTick)
                {
                    int idx = rhythmStep % preset.Rhythm.Length;
                    double durSubdivisions = preset.Rhythm[idx];
                    // Rhythm values are multiples of 480 ticks: with Rhythm [1.5, 0.5] the notes
                    // are 720 and 240 ticks long, and a 1920-tick slot fits exactly two cycles.
                    long durTicks = (long)(durSubdivisions * 480);
                    if (durTicks <= 0)
                    {
                        // Zero or negative rhythm values become a 480-tick note instead of
                        // stalling the loop.
                        durTicks = 480;
                    }

                    if (t + durTicks > slot.EndTick)
                    {
                        // The note that would overrun is shortened to end exactly at the slot end:
                        // in a 1000-tick slot, [1.5, 0.5] gives 720, 240, then 40.
                        durTicks = slot.EndTick - t;
                    }

                    if (durTicks <= 0)
                    {
                        break;
                    }

                    Note pitch = ResolvePitch(preset, voicing, voiceIdx, idx, slot.Chord);
                    float velocity = 0.8f;
                    if (!preset.Velocities.IsDefaultOrEmpty)
                    {
                        velocity = (float)preset.Velocities[idx % preset.Velocities.Length];
                        // Adds a random offset of at most ±0.02 to the preset velocity, then
                        // clamps it to 0.1–1.0 so that values at the edges stay in range.
                        velocity += (float)(rng.NextDouble() - 0.5) * 0.04f;
                        velocity = Math.Clamp(velocity, 0.1f, 1.0f);
                    }

                    stroke.AddNote(new NoteEvent(pitch, t, durTicks, velocity));
                    t += durTicks;
                    rhythmStep++;
                }

                if (!preset.Bowing.IsDefaultOrEmpty)
                {
                    // Bowing types are applied per transition and cycle by transition index,
                    // independent of the rhythm index.
                    for (int s = 0; s < stroke.Transitions.Count; s++)
                    {
                        stroke.SetTransition(s, MapBowStrokeType(preset.Bowing[s % preset.Bowing.Length]));
                    }
                }

                if (stroke.Notes.Count > 0)
                {
                    pattern.Strokes.Add(stroke);
                }
            }
        }
    }

    /// <summary>
    /// Places up to two 240-tick forte stabs per chord, at the chord start and 1200 ticks later,
    /// each on its own voice stroke.
    /// </summary>
    private static void BuildRhythmicStabStrokes(
        IReadOnlyList<HarmonicSlot> chords,
        Note[][] voicings,
        BowedStringsPattern pattern)
    {
        // Two short stabs per chord
        long[] stabPositions = [0, 1200];
        long stabDuration = 240;

        for (int voiceIdx = 0; voiceIdx < VoiceCount; voiceIdx++)
        {
            for (int i = 0; i < chords.Count; i++)
            {
                HarmonicSlot slot = chords[i];
                Note pitch = voicings[i][voiceIdx];

                var stroke = new BowStroke
                {
                    StartTick = slot.StartTick,
                    Direction = BowDirection.UpBow,
                    Dynamics = new DynamicEnvelope { Start = DynamicLevel.F, End = DynamicLevel.F },
                };

                foreach (long offset in stabPositions)
                {
                    long noteStart = slot.StartTick + offset;
                    // A stab that would run past the chord end stops the loop: a 1440-tick slot
                    // takes both stabs, a 1000-tick slot only the first, and a slot under 240
                    // ticks none.
                    if (noteStart + stabDuration > slot.EndTick)
                    {
                        break;
                    }

                    stroke.AddNote(new NoteEvent(pitch, noteStart, stabDuration, 0.85f));
                }

                for (int j = 0; j < stroke.Transitions.Count; j++)
                {
                    stroke.SetTransition(j, BowingStyle.Staccato);
                }

                if (stroke.Notes.Count > 0)
                {
                    pattern.Strokes.Add(stroke);
                }
            }
        }
    }

    /// <summary>
    /// Gives each voice one stroke spanning the whole progression, with one note per chord that
    /// fills the chord and legato transitions between chords.
    /// </summary>
    private static void BuildSustainedStrokes(
        IReadOnlyList<HarmonicSlot> chords,
        Note[][] voicings,
        BowedStringsPattern pattern,
        DynamicLevel dynStart,
        DynamicLevel dynEnd,
        Sequencer.Wind.DynamicCurve dynCurve)
    {
        // Each voice gets its own stroke with sustained notes through the progression
        for (int voiceIdx = 0; voiceIdx < VoiceCount; voiceIdx++)
        {
            var stroke = new BowStroke
            {
                StartTick = chords[0].StartTick,
                Direction = BowDirection.UpBow,
                Dynamics = new DynamicEnvelope { Start = dynStart, End = dynEnd, Curve = dynCurve },
            };

            for (int chordIdx = 0; chordIdx < chords.Count; chordIdx++)
            {
                HarmonicSlot slot = chords[chordIdx];
                Note pitch = voicings[chordIdx][voiceIdx];

                var note = new NoteEvent(pitch, slot.StartTick, slot.DurationTicks, 0.75f);
                stroke.AddNote(note);

                if (chordIdx > 0)
                {
                    stroke.SetTransition(chordIdx - 1, BowingStyle.Legato);
                }
            }

            // The stroke is added unconditionally, since a non-empty progression always gives it
            // at least one note.
            pattern.Strokes.Add(stroke);
        }
    }

    /// <summary>
    /// Splits each chord per voice into an up-bow crescendo from silence to F and a down-bow decay
    /// back to silence.
    /// </summary>
    private static void BuildSwellStrokes(
        IReadOnlyList<HarmonicSlot> chords,
        Note[][] voicings,
        BowedStringsPattern pattern)
    {
        for (int voiceIdx = 0; voiceIdx < VoiceCount; voiceIdx++)
        {
            for (int i = 0; i < chords.Count; i++)
            {
                HarmonicSlot slot = chords[i];
                Note pitch = voicings[i][voiceIdx];
                // Integer halving gives the crescendo the shorter half: a 481-tick slot gives 240
                // rising ticks and 241 falling ticks.
                long duration = slot.DurationTicks / 2;
                if (duration <= 0)
                {
                    // A one-tick slot halves to zero, so the crescendo takes the whole tick and no
                    // decay stroke follows.
                    duration = slot.DurationTicks;
                }

                var stroke = new BowStroke
                {
                    StartTick = slot.StartTick,
                    Direction = BowDirection.UpBow,
                    Dynamics = new DynamicEnvelope
                    {
                        Start = DynamicLevel.Silence,
                        End = DynamicLevel.F,
                        Curve = Sequencer.Wind.DynamicCurve.Exponential,
                    },
                };
                stroke.AddNote(new NoteEvent(pitch, slot.StartTick, duration, 0.75f));
                pattern.Strokes.Add(stroke);

                long remaining = slot.DurationTicks - duration;
                if (remaining > 0)
                {
                    var decay = new BowStroke
                    {
                        StartTick = slot.StartTick + duration,
                        Direction = BowDirection.DownBow,
                        Dynamics = new DynamicEnvelope
                        {
                            Start = DynamicLevel.F,
                            End = DynamicLevel.Silence,
                            Curve = Sequencer.Wind.DynamicCurve.Logarithmic,
                        },
                    };
                    decay.AddNote(new NoteEvent(pitch, slot.StartTick + duration, remaining, 0.75f));
                    pattern.Strokes.Add(decay);
                }
            }
        }
    }

    /// <summary>
    /// Slur maps to legato; staccato and spiccato share the staccato style; marcato becomes an
    /// accent; every other type falls back to détaché.
    /// </summary>
    private static BowingStyle MapBowStrokeType(BowStrokeType type) => type switch
    {
        BowStrokeType.Slur => BowingStyle.Legato,
        BowStrokeType.Staccato or BowStrokeType.Spiccato => BowingStyle.Staccato,
        BowStrokeType.Marcato => BowingStyle.Accent,
        _ => BowingStyle.Detache,
    };

    /// <summary>
    /// Related articulations (the two tremolos, the two col legno strokes) map to the same tone
    /// colour. Null and unlisted values give Arco.
    /// </summary>
    private static BowToneColor MapToneMode(StringArticulation? mode) => mode switch
    {
        StringArticulation.Pizzicato => BowToneColor.Pizzicato,
        StringArticulation.Tremolo or StringArticulation.BowedTremolo => BowToneColor.Tremolo,
        StringArticulation.Harmonics => BowToneColor.Harmonics,
        StringArticulation.SulPonticello => BowToneColor.SulPonticello,
        StringArticulation.SulTasto => BowToneColor.SulTasto,
        StringArticulation.ColLegnoBattuto or StringArticulation.ColLegnoTratto => BowToneColor.ColLegno,
        _ => BowToneColor.Arco,
    };

    /// <summary>
    /// Picks a pitch for one preset note: the voiced pitch when no degrees are set, otherwise the
    /// chord tone chosen by the degree, kept in the voice's current octave.
    /// </summary>
    private static Note ResolvePitch(StringCompingPreset preset, Note[] voicing, int voice, int rhythmIndex, Theory.Harmonies.Chord chord)
    {
        if (preset.Degrees.IsDefaultOrEmpty)
        {
            return voicing[voice];
        }

        int degreeShift = preset.Degrees[rhythmIndex % preset.Degrees.Length];
        ImmutableArray<PitchClass> pcs = chord.PitchClasses();
        // The degree's absolute value wraps by the chord size, so with a triad both 5 and -2
        // select the third pitch class (index 2).
        var targetPc = pcs[Math.Abs(degreeShift) % pcs.Length];
        int octave = voicing[voice].Octave;
        return new Note(targetPc, octave);
    }
}
