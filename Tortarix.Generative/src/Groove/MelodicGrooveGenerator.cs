using System.Collections.Immutable;
using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Composed;
using Tortarix.Generative.Genres;
using Tortarix.Genre.Model;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

namespace Tortarix.Generative.Groove;

/// <summary>
/// Generates a harmonically-constrained melodic groove — bass, arpeggio, or chord-stab — through the same
/// Euclidean lane the drums use. The grid supplies which steps sound; the harmonic context supplies what
/// pitch: bass locks to the chord root under Root Lock, an arpeggio walks the active chord's pitch classes,
/// and a stab voices the whole chord. The genre's groove templates, metric weighting, and per-section
/// density shape the velocity contour, so a busier iteration simply asks for more onsets per slot.
/// </summary>
public sealed class MelodicGrooveGenerator(MelodicGrooveOptions options)
{
    private const int StepsPerBar = 16;
    private const long SixteenthTicks = SequencerClock.SixteenthNote;
    private const float DefaultKickLock = 0.5f;

    public MelodicGrooveResult Generate(Random random)
    {
        long lengthTicks = options.LengthTicks;
        // With no length or no chords there is no pitch source, so the result is empty with zero
        // swing.
        if (lengthTicks <= 0 || options.Chords.Count == 0)
        {
            return new MelodicGrooveResult([], 0f);
        }

        GenreProfile genre = options.Genre;
        MainGenreGrooveStyle genreStyle = MainGenreGrooveStyle.For(genre.MainGenre);
        GroovePattern? template = genre.GrooveTemplates.IsDefaultOrEmpty ? null : genre.GrooveTemplates[0];
        // Precedence is the explicit override, then the plan, then the genre ratio plus the
        // main-genre tendency; the sum is clamped to 0–1.
        float swing = Math.Clamp(options.Swing ?? options.Plan?.SwingRatio ?? (genre.SwingRatio + genreStyle.SwingTendency), 0f, 1f);
        // A genre humanise of 0.5 becomes a ±0.075 spread; without one, 0.5 is assumed too.
        float humanize = Math.Clamp(options.HumanizeVelocity ?? (genre.Humanize ?? 0.5f) * 0.15f, 0f, 0.3f);
        RhythmSeed seed = BuildSeed();
        int octave = options.Octave ?? DefaultOctave(options.Voice);
        IReadOnlyList<FormSection> form = FormResolver.Resolve(options.Form, genre, lengthTicks);

        // Kick lock: read the foreground field so the groove thins where the lead plays, and the kick anchor
        // field so the bass leans toward the kick pulse.
        var foreground = new OnsetField(options.Layers.DirectionNotes, lengthTicks);
        int kickNote = options.Map.NoteFor(DrumVoiceRole.Kick);
        // Only percussion notes matching the map's kick note feed the anchor field, so snare or
        // hat hits never pull the bass.
        var anchor = new OnsetField(options.Layers.PercussionOnsets.Where(n => n.MidiNote == kickNote).ToList(), lengthTicks);
        float anchorStrength = Math.Clamp(options.LockToKick ?? genre.Bass?.GroovePriority ?? DefaultKickLock, 0f, 1f);

        var notes = new List<NoteEvent>();
        long cursor = 0;
        int sectionIndex = 0;
        foreach (FormSection section in form)
        {
            if (cursor >= lengthTicks)
            {
                break;
            }

            // The last section is cut to the remaining length so the form never runs past
            // LengthTicks.
            long sectionTicks = Math.Min(section.Bars * SequencerClock.TicksPerBar, lengthTicks - cursor);
            if (sectionTicks <= 0)
            {
                break;
            }

            // Plan density wins over the role envelope; the product is capped at 1.2 so busy
            // sections can exceed neutral.
            float density = Math.Clamp(
                (options.Plan?.SectionAt(sectionIndex)?.Density ?? DensityEnvelope.ForSection(section.Role))
                    * genreStyle.BaseDensity * options.Density, 0f, 1.2f);
            // One groove is drawn per section and repeated for each of its bars, so a section
            // loops a single pattern.
            VoiceGroove groove = EnsureOnset(VoiceGroove.Build(seed, density, template, humanize, random, foreground, anchor, anchorStrength));

            // A section shorter than one bar still emits one bar; positions past the length are
            // cut in EmitBar.
            int sectionBars = Math.Max(1, (int)(sectionTicks / SequencerClock.TicksPerBar));
            for (int bar = 0; bar < sectionBars; bar++)
            {
                EmitBar(notes, groove, cursor + bar * SequencerClock.TicksPerBar, lengthTicks, octave, random);
            }

            cursor += sectionTicks;
            sectionIndex++;
        }

        return new MelodicGrooveResult(notes.ToArray().ToImmutableArray(), swing);
    }

    private void EmitBar(List<NoteEvent> notes, VoiceGroove groove, long barStart, long lengthTicks, int octave, Random random)
    {
        // The arpeggio index restarts each bar, so every bar begins on the chord's first pitch
        // class.
        int arp = 0;
        for (int step = 0; step < StepsPerBar; step++)
        {
            if (!groove.Steps[step])
            {
                continue;
            }

            long position = barStart + step * SixteenthTicks;
            if (position >= lengthTicks)
            {
                break;
            }

            // The chord is looked up per onset, so a chord change mid-bar changes pitch mid-bar.
            Theory.Harmonies.Chord? chord = HarmonicSlot.ActiveChordAt(options.Chords, position);
            if (chord is null)
            {
                continue;
            }

            long duration = StepDuration(groove, step);
            if (options.Voice == MelodicGrooveVoice.ChordStab)
            {
                // Stabs last at most two sixteenths to stay short.
                duration = Math.Min(duration, 2 * SixteenthTicks);
            }

            // Notes are trimmed to end at LengthTicks.
            duration = Math.Min(duration, lengthTicks - position);
            if (duration <= 0)
            {
                continue;
            }

            float velocity = groove.Velocities[step];
            switch (options.Voice)
            {
                case MelodicGrooveVoice.Bass:
                    notes.Add(new NoteEvent(new Note(BassPitch(chord, random), BassOctave(octave, random)), position, duration, velocity));
                    break;

                case MelodicGrooveVoice.Arpeggio:
                    ImmutableArray<PitchClass> tones = chord.PitchClasses();
                    if (tones.Length == 0)
                    {
                        break;
                    }

                    PitchClass arpTone = tones[arp % tones.Length];
                    arp++;
                    notes.Add(new NoteEvent(new Note(arpTone, octave), position, duration, velocity));
                    break;

                case MelodicGrooveVoice.ChordStab:
                    foreach (PitchClass tone in chord.PitchClasses())
                    {
                        notes.Add(new NoteEvent(new Note(tone, octave), position, duration, velocity));
                    }

                    break;
            }
        }
    }

    /// <summary>Root Lock: weight the bass toward the chord root, otherwise walk a capped tone of the chord.</summary>
    private PitchClass BassPitch(Theory.Harmonies.Chord chord, Random random)
    {
        BassProfile? bass = options.Genre.Bass;
        float rootLock = Math.Clamp(options.RootLock ?? bass?.RootLockStrength ?? 1f, 0f, 1f);
        // A full lock skips the random draw, leaving the random sequence unchanged for later
        // calls.
        if (rootLock >= 1f)
        {
            return chord.Root;
        }

        if (random.NextDouble() < rootLock)
        {
            return chord.Root;
        }

        var tones = chord.PitchClasses();
        if (tones.Length == 0)
        {
            return chord.Root;
        }

        // A MaxChordTones of 2 picks only from the first two pitch classes; the clamp keeps at
        // least one.
        int maxTones = Math.Clamp(bass?.MaxChordTones ?? tones.Length, 1, tones.Length);
        return tones[random.Next(maxTones)];
    }

    private int BassOctave(int octave, Random random)
    {
        float jump = Math.Clamp(options.Genre.Bass?.OctaveJumpProbability ?? 0f, 0f, 1f);
        if (jump <= 0f)
        {
            return octave;
        }

        return random.NextDouble() < jump ? octave + 1 : octave;
    }

    private static long StepDuration(VoiceGroove groove, int step)
    {
        // A note lasts until the next onset in the bar, or to the bar's end; onsets at 2 and 6
        // give 4 × 120 = 480 ticks.
        for (int next = step + 1; next < StepsPerBar; next++)
        {
            if (groove.Steps[next])
            {
                return (next - step) * SixteenthTicks;
            }
        }

        return (StepsPerBar - step) * SixteenthTicks;
    }

    private RhythmSeed BuildSeed()
        => new(options.OnsetsPerBar ?? DefaultHits(options.Voice), Rotation: 0, DensityBias: 1f);

    /// <summary>Guarantees at least one onset, so a section can never go silent.</summary>
    private static VoiceGroove EnsureOnset(VoiceGroove groove)
    {
        if (groove.OnsetCount > 0)
        {
            return groove;
        }

        // The fallback onset sits on step 0 at velocity 0.7, so a silent draw still sounds on the
        // downbeat.
        return groove with
        {
            Steps = groove.Steps.SetItem(0, true),
            Velocities = groove.Velocities.SetItem(0, 0.7f),
        };
    }

    private static int DefaultHits(MelodicGrooveVoice voice) => voice switch
    {
        MelodicGrooveVoice.Bass => 4,
        MelodicGrooveVoice.Arpeggio => 8,
        MelodicGrooveVoice.ChordStab => 3,
        _ => 4,
    };

    private static int DefaultOctave(MelodicGrooveVoice voice) => voice switch
    {
        MelodicGrooveVoice.Bass => 3,
        MelodicGrooveVoice.Arpeggio => 4,
        MelodicGrooveVoice.ChordStab => 3,
        _ => 3,
    };
}

/// <param name="LengthTicks">Total groove length. The harmonic grid must cover this range.</param>
/// <param name="Chords">The harmonic grid — pitch comes from this, not from the groove.</param>
/// <param name="Genre">Genre grammar (bass profile, templates, swing, humanise).</param>
/// <param name="Form">
/// Section plan, resolved through <see cref="FormResolver"/> with the genre and the length.
/// </param>
/// <param name="Plan">
/// Musical shape per section (density and swing). <i>null</i> derives density and swing from the sections
/// and genre.
/// </param>
/// <param name="Layers">
/// Cross-layer context. <see cref="LayerContext.DirectionNotes"/> yields a foreground field the
/// groove thins under the lead; <see cref="LayerContext.PercussionOnsets"/> drives kick lock.
/// </param>
/// <param name="Voice">Which melodic voice to render.</param>
/// <param name="Density">Onsets-per-bar multiplier (1 = neutral).</param>
/// <param name="OnsetsPerBar">
/// Overrides the seed's hit count per bar. <c>null</c> keeps the voice's default. The low-level
/// knob; <see cref="Density"/> is the high-level one.
/// </param>
/// <param name="Octave"><c>null</c> uses the voice's default (bass and stab 3, arpeggio 4).</param>
/// <param name="LockToKick">
/// Kick-lock strength 0–1. <c>null</c> uses the genre's bass groove priority, else 0.5 — balanced, so the
/// bass weighs both its own seed and the anchor pulse.
/// </param>
/// <param name="Map">Drum map that supplies the kick note for kick lock.</param>
/// <param name="RootLock"><c>null</c> uses the genre's <see cref="BassProfile.RootLockStrength"/>.</param>
/// <param name="Swing">Override 0–1; <c>null</c> uses the plan then genre.</param>
/// <param name="HumanizeVelocity">Override 0–0.3; <c>null</c> derives from genre.</param>
public sealed record MelodicGrooveOptions
{
    public required long LengthTicks { get; init; }
    public required IReadOnlyList<HarmonicSlot> Chords { get; init; }
    public GenreProfile Genre { get; init; } = GenreProfile.Neutral;
    public ImmutableArray<FormSection> Form { get; init; } = ImmutableArray<FormSection>.Empty;
    public ArrangementPlan? Plan { get; init; }
    public LayerContext Layers { get; init; } = LayerContext.Empty;
    public MelodicGrooveVoice Voice { get; init; } = MelodicGrooveVoice.Bass;
    public float Density { get; init; } = 1f;
    public int? OnsetsPerBar { get; init; }
    public int? Octave { get; init; }
    public float? LockToKick { get; init; }
    public DrumMap Map { get; init; } = DrumMap.GM;
    public float? RootLock { get; init; }
    public float? Swing { get; init; }
    public float? HumanizeVelocity { get; init; }
}
