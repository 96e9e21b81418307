using Tortarix.Generative.Composed;
using Tortarix.Generative.Genres;
using Tortarix.Sequencer.Model;
using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Markov;
using Tortarix.Genre.Model;
using Tortarix.Generative.Motif;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;
using System.Collections.Immutable;

namespace Tortarix.Generative;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Factory shortcuts for the melodic approaches.
///
/// Rather than requiring callers to know seed shapes and weight values,
/// this factory produces ready-to-run generators and contexts for each
/// named approach. Use this when you want "stepwise" melody without
/// authoring motifs.
/// </summary>
public static class MelodyApproachFactory
{
    /// <summary>
    /// Creates a (generator, context) pair for the given melodic approach
    /// and pitch range.
    /// </summary>
    /// <param name="approach">The melodic identity to generate.</param>
    /// <param name="chords">The harmonic plan the melody must respect.</param>
    /// <param name="key">The home key.</param>
    /// <param name="lengthTicks">Total phrase length.</param>
    /// <param name="lowMidi">Lower pitch bound (default 60 = C4).</param>
    /// <param name="highMidi">Upper pitch bound (default 84 = C6).</param>
    /// <param name="genre">
    /// Optional genre lens (default <see cref="GenreProfile.Neutral"/>). A
    /// non-neutral profile re-voices the chosen approach's weights,
    /// groove, register, and constraint floor — the approach still
    /// chooses the generator, but the genre decides how it sounds.
    /// </param>
    /// <param name="plan">
    /// Optional arrangement plan; used only by the Composed approach, whose
    /// form sections are taken from the plan's sections.
    /// </param>
    public static (IMelodyGenerator generator, GenerationContext context)
        Create(
            MelodyApproach approach,
            IReadOnlyList<HarmonicSlot> chords,
            MusicalKey key,
            long lengthTicks,
            int lowMidi = 60,
            int highMidi = 84,
            GenreProfile? genre = null,
            ArrangementPlan? plan = null)
    {
        // Composed returns early and never reaches the profile switch below. It is the only
        // approach that reads plan: the plan's sections become its form, and a null plan gives an
        // empty form.
        if (approach == MelodyApproach.Composed)
        {
            // The Composed spine sequences whole sections; its form is
            // derived from the arrangement plan when one is given.
            var generator = new ComposedMelodyGenerator(new ComposedOptions
            {
                Key            = key,
                LengthTicks    = lengthTicks,
                Genre          = genre ?? GenreProfile.Neutral,
                LowMidi        = lowMidi,
                HighMidi       = highMidi,
                Chords         = ImmutableArray.ToImmutableArray(chords),
                Plan           = plan,
                Form           = plan is null
                                     ? ImmutableArray<FormSection>.Empty
                                     : ImmutableArray.ToImmutableArray(
                                         plan.Sections.Select(s =>
                                             new FormSection { Role = s.Role, Bars = s.Bars }))
            });
            // This context always takes key.Scale and leaves RhythmGrid, BaseVelocity and
            // LockedNotes at their defaults.
            var cx = new GenerationContext
            {
                Scale = key.Scale,
                Key = key,
                LowMidi = lowMidi,
                HighMidi = highMidi,
                LengthTicks = lengthTicks
            };
            return (generator, cx);
        }

        // MarkovChain walks the Conjunct style chain (mostly steps, some thirds), the one of the
        // three built-in chains written for a melodic line; the genre gives its note lengths and
        // temperature (1 is neutral for both).
        if (approach == MelodyApproach.MarkovChain)
        {
            var markovGenre = genre ?? GenreProfile.Neutral;
            var markov = new MarkovChainGenerator(new MarkovChainOptions
            {
                Chain = StyleProfiles.Conjunct(),
                RhythmWeights = markovGenre.NoteLengthBias?.ToRhythmWeights() ?? markovGenre.RhythmWeights,
                Temperature = markovGenre.Temperature,
            });
            var markovContext = new GenerationContext
            {
                Scale = key.Scale,
                Key = key,
                LowMidi = lowMidi,
                HighMidi = highMidi,
                LengthTicks = lengthTicks
            };
            return (markov, markovContext);
        }

        // Each approach pairs a seed profile with the scale placed in the context. Only Pentatonic
        // swaps in a five-note scale derived from the key. Any value not listed, including an
        // undefined enum value, throws ArgumentOutOfRangeException.
        var (motifOpts, scale) = approach switch
        {
            MelodyApproach.ChordTone   => (ChordToneProfile(chords), key.Scale),
            MelodyApproach.Stepwise    => (StepwiseProfile(chords), key.Scale),
            MelodyApproach.Arpeggiated => (ArpeggiatedProfile(chords), key.Scale),
            MelodyApproach.Pentatonic  => (PentatonicProfile(chords), PentatonicScale(key)),
            MelodyApproach.PhraseRest  => (PhraseRestProfile(chords), key.Scale),
            _ => throw new ArgumentOutOfRangeException(nameof(approach))
        };

        // The genre lens is applied on top of the approach profile. A null genre falls back to
        // Neutral here, just as it does in the Composed branch.
        var motifGen = new MotifMelodyGenerator((genre ?? GenreProfile.Neutral).ToMotifGeneratorOptions(motifOpts));
        // The pitch bounds are passed through unchecked. A LowMidi above HighMidi makes
        // ScaleNotesInRange return nothing rather than raise an error.
        var ctx = new GenerationContext
        {
            Scale = scale,
            Key = key,
            LowMidi = lowMidi,
            HighMidi = highMidi,
            LengthTicks = lengthTicks
        };

        return (motifGen, ctx);
    }

    // ------------------------------------------------------------------
    // Approach profiles
    // ------------------------------------------------------------------

    private static MotifGeneratorOptions ChordToneProfile(IReadOnlyList<HarmonicSlot> chords)
        => new()
        {
            SeedCell = new RhythmicCell([960, 480, 240]),
            SeedMotif = new PitchMotif([0, 2, 4]),
            TransformationWeights = [0.1f, 0.8f, 0.1f],
            HarmonicSlots = chords,
            Temperature = 0.15f
        };

    /// <summary>
    /// In every profile the three TransformationWeights sum to 1.0, here 0.1 + 0.7 + 0.2. The seed
    /// cells of ChordTone, Stepwise, Arpeggiated and Pentatonic each total 1680 ticks, here 480 +
    /// 480 + 480 + 240.
    /// </summary>
    private static MotifGeneratorOptions StepwiseProfile(IReadOnlyList<HarmonicSlot> chords)
        => new()
        {
            SeedCell = new RhythmicCell([480, 480, 480, 240]),
            SeedMotif = new PitchMotif([0, 1, 2, 1]),
            TransformationWeights = [0.1f, 0.7f, 0.2f],
            HarmonicSlots = chords,
            Temperature = 0.15f
        };

    /// <summary>
    /// This uses the same rhythm cell as Stepwise; only the pitch seed and weights differ. The
    /// motif values 0, 2, 4, 2 move by 2 where Stepwise moves by 1.
    /// </summary>
    private static MotifGeneratorOptions ArpeggiatedProfile(IReadOnlyList<HarmonicSlot> chords)
        => new()
        {
            SeedCell = new RhythmicCell([480, 480, 480, 240]),
            SeedMotif = new PitchMotif([0, 2, 4, 2]),
            TransformationWeights = [0.1f, 0.75f, 0.15f],
            HarmonicSlots = chords,
            Temperature = 0.15f
        };

    /// <summary>
    /// This has the most durations in its seed cell, 240 + 240 + 480 + 480 + 240 = 1680 ticks. It
    /// also has the highest temperature, 0.20 against 0.15 in every other profile.
    /// </summary>
    private static MotifGeneratorOptions PentatonicProfile(IReadOnlyList<HarmonicSlot> chords)
        => new()
        {
            SeedCell = new RhythmicCell([240, 240, 480, 480, 240]),
            SeedMotif = new PitchMotif([0, 1, 2, 1, 0]),
            TransformationWeights = [0.05f, 0.65f, 0.30f],
            HarmonicSlots = chords,
            Temperature = 0.20f
        };

    /// <summary>
    /// This is the only seed cell shorter than 1680 ticks: 480 + 240 + 240 = 960, matching the 960
    /// entry in the default RhythmGrid.
    /// </summary>
    private static MotifGeneratorOptions PhraseRestProfile(IReadOnlyList<HarmonicSlot> chords)
        => new()
        {
            SeedCell = new RhythmicCell([480, 240, 240]),
            SeedMotif = new PitchMotif([0, 2, 4]),
            TransformationWeights = [0.15f, 0.7f, 0.15f],
            HarmonicSlots = chords,
            Temperature = 0.15f
        };

    /// <summary>
    /// Builds a pentatonic <see cref="Scale"/> matching the key's quality:
    /// major keys use the major pentatonic (degrees 1–2–3–5–6); minor keys
    /// use the minor pentatonic (degrees 1–2–♭3–5–♭7) — the 5-note
    /// subcollections of the two parent scales.
    /// </summary>
    private static Scale PentatonicScale(MusicalKey key) => key.Scale switch
    {
        _ when key.Scale.Quality != ScaleQuality.Major => Scale.MinorPentatonic(key.Scale.Root),
        _ => Scale.MajorPentatonic(key.Scale.Root),
    };
}
