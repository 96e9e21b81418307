using System.Collections.Immutable;
using Tortarix.Generative;
using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Background;
using Tortarix.Generative.Bass;
using Tortarix.Generative.Composed;
using Tortarix.Generative.Contour;
using Tortarix.Generative.Groove;
using Tortarix.Genre.Model;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;
using Xunit;

namespace Tortarix.Tests.Generative;

/// <summary>A two-section song (verse and chorus, four bars each) in C major, arranged as the studio does.</summary>
public class GeneratorTests
{
    /// <summary>
    /// Every test in this class, and ScriptAndRecipeTests through its internal members, shares
    /// these values. The seeds are fixed, so the progression and the plan are the same on every
    /// run.
    /// </summary>
    internal static readonly MusicalKey Key = MusicalKey.CMajor;
    internal static readonly ImmutableArray<FormSection> Form =
        [new FormSection { Role = SectionRole.Verse, Bars = 4 }, new FormSection { Role = SectionRole.Chorus, Bars = 4 }];
    /// <summary>
    /// Eight bars, to match the two four-bar sections of Form.
    /// </summary>
    internal static readonly long Length = 8 * SequencerClock.TicksPerBar;
    internal static readonly ImmutableArray<HarmonicSlot> Chords =
        new HarmonyGenerator(new HarmonyOptions { Key = Key, LengthTicks = Length, Form = Form }).Generate(new Random(3));
    private static readonly ArrangementPlan Plan = ArrangementPlanner.Plan(Form, GenreProfile.Neutral, Length, 3);

    [Fact]
    public void HarmonyAndArrangement_PlanEachSection()
    {
        Assert.Equal([SectionRole.Verse, SectionRole.Chorus], Plan.Sections.Select(s => s.Role).ToArray());
        Assert.Equal([4, 4], Plan.Sections.Select(s => s.Bars).ToArray());

        // The progression covers both sections end to end with diatonic chords.
        Assert.Equal(0, Chords[0].StartTick);
        Assert.Equal(Length, Chords[^1].EndTick);
        // Each chord ends exactly where the next one starts, so there are no gaps and no overlaps.
        Assert.All(Chords.Zip(Chords.Skip(1)), p => Assert.Equal(p.First.EndTick, p.Second.StartTick));
        Assert.All(Chords, c => Assert.True(Key.Scale.Contains(c.Chord.Root)));
        // The chorus begins at bar 4, so harmony must go on past the verse and into it.
        Assert.Contains(Chords, c => c.StartTick >= 4 * SequencerClock.TicksPerBar);
    }

    /// <summary>
    /// Unknown names throw, so a mistyped InlineData case fails rather than testing nothing.
    /// </summary>
    private static IReadOnlyList<NoteEvent> Run(string generator, Random random) => generator switch
    {
        "composed" => new ComposedMelodyGenerator(new ComposedOptions
        {
            Key = Key, LengthTicks = Length, Form = Form, Chords = Chords, Plan = Plan, LowMidi = 60, HighMidi = 84,
        }).GenerateBoth(random).Notes,
        "motif" => MotifOf(random),
        "groove-bass" => new MelodicGrooveGenerator(new MelodicGrooveOptions
        {
            LengthTicks = Length, Chords = Chords, Form = Form, Plan = Plan,
        }).Generate(random).Notes,
        "walking-bass" => BassPatternGenerator.Generate(Chords, BassPatternType.Walking, Length, Key, random),
        "background" => new BackgroundGenerator(new BackgroundOptions
        {
            LengthTicks = Length, Chords = Chords, Key = Key, Form = Form, Plan = Plan,
        }).Generate(random),
        _ => throw new ArgumentOutOfRangeException(nameof(generator)),
    };

    private static IReadOnlyList<NoteEvent> MotifOf(Random random)
    {
        var (generator, context) = MelodyApproachFactory.Create(MelodyApproach.Stepwise, Chords, Key, Length);
        return generator.Generate(context, random);
    }

    [Theory]
    [InlineData("composed", 60, 84)]
    [InlineData("motif", 60, 84)]
    [InlineData("groove-bass", 24, 59)]
    [InlineData("walking-bass", 48, 79)]
    [InlineData("background", BackgroundConstraints.DefaultLowMidi, BackgroundConstraints.DefaultHighMidi)]
    public void Generator_StaysInRangeAndKey_AndRepeatsForASeed(string generator, int low, int high)
    {
        // Each run gets a new Random with the same seed, because a Random advances as it is used.
        var notes = Run(generator, new Random(11));

        Assert.NotEmpty(notes);
        Assert.All(notes, n => Assert.InRange(n.MidiNote, low, high));
        Assert.All(notes, n => Assert.True(Key.Scale.Contains(n.Note.Pitch), $"{n.Note} is not in C major"));
        // Notes must start inside the song. Only their start ticks are bounded here.
        Assert.All(notes, n => Assert.InRange(n.StartTick, 0, Length - 1));
        Assert.Equal(notes.ToArray(), Run(generator, new Random(11)).ToArray());
    }

    [Fact]
    public void DrumGroove_PinsTheBackbone_AndRepeatsForASeed()
    {
        DrumGrooveResult Groove() => new DrumGrooveGenerator(new DrumGrooveOptions
        {
            LengthTicks = Length, Genre = GenreProfile.Neutral with { MainGenre = MainGenre.House }, Form = Form, Plan = Plan,
        }).Generate(new Random(5));

        var groove = Groove();
        Assert.Equal(2, groove.Sections.Length);
        var pattern = groove.Sections[0].Pattern;
        // FindIndex returns -1 when there is no kick voice, and the Steps lookup below then fails.
        int kick = Array.FindIndex(pattern.Voices, v => v.Role == Tortarix.Sequencer.Drums.DrumVoiceRole.Kick);
        // House is four on the floor: the kick on every beat.
        Assert.All(new[] { 0, 4, 8, 12 }, step => Assert.True(pattern.Steps[kick, step]));
        Assert.Contains(pattern.Voices, v => v.Role == Tortarix.Sequencer.Drums.DrumVoiceRole.HiHatClosed);
        // The two-dimensional step grid is flattened so the two seeded runs can be compared
        // element by element.
        Assert.Equal(Steps(pattern), Steps(Groove().Sections[0].Pattern));
    }

    /// <summary>
    /// Voice-major order: all of voice 0's steps, then all of voice 1's, and so on.
    /// </summary>
    private static bool[] Steps(Tortarix.Sequencer.Drums.DrumPattern pattern) =>
        Enumerable.Range(0, pattern.Voices.Length)
            .SelectMany(v => Enumerable.Range(0, pattern.StepCount).Select(s => pattern.Steps[v, s])).ToArray();

    [Fact]
    public void ContourPipeline_FollowsTheContour_AndKeepsLockedNotes()
    {
        var contour = new PhraseContour([new ContourPoint(0f, 0f), new ContourPoint(1f, 1f)]);
        // The locked note covers ticks 1920 to 2880.
        var locked = new NoteEvent(new Note(PitchClass.A, 4), 1920, 960);
        var notes = MelodyPipeline.Using(MelodyApproach.MarkovChain)
            .WithGenre(GenreProfile.Neutral).InKey(Key).Range(60, 84).Length(Length)
            .WithContour(contour).WithLockedNotes([locked]).WithChords(Chords)
            .Generate(new Random(2));

        Assert.Contains(locked, notes);
        var generated = notes.Where(n => n != locked).ToList();
        Assert.NotEmpty(generated);
        // The ranges are half-open, so a note that ends exactly at the locked note's start still
        // passes.
        Assert.All(generated, n => Assert.False(n.StartTick < locked.EndTick && n.EndTick > locked.StartTick));
        // A rising contour: the melody ends higher than it starts.
        Assert.True(generated[^1].MidiNote > generated[0].MidiNote);
        // The output must already be sorted by start tick.
        Assert.Equal(notes.OrderBy(n => n.StartTick).ToArray(), notes.ToArray());
    }

    [Fact]
    public void Variation_TrainsOnTheSource_AndLeavesPreservedSpansFree()
    {
        var source = Run("composed", new Random(1));
        // The first three source notes are kept. No new note may overlap them.
        var preserve = source.Take(3).ToList();

        var notes = MelodyImprover.Variation(source, preserve, Key, 60, 84, Length, new Random(8));

        Assert.NotEmpty(notes);
        Assert.All(notes, n => Assert.InRange(n.MidiNote, 60, 84));
        Assert.All(notes, n => Assert.True(Key.Scale.Contains(n.Note.Pitch)));
        Assert.All(notes, n => Assert.DoesNotContain(preserve, p => n.StartTick < p.EndTick && n.EndTick > p.StartTick));
    }

    [Fact]
    public void LayerSuggester_TakesAPitchedLead_AndTheBassTrack()
    {
        // Quarter notes 480 ticks apart. `%` binds tighter than `+`, so the pitches cycle midi,
        // midi+1, midi+2. For example, Line(67, 8) gives 67, 68, 69, 67, and so on.
        NoteEvent[] Line(int midi, int count) =>
            [.. Enumerable.Range(0, count).Select(i => new NoteEvent(Note.FromMidi(midi + i % 3), i * 480L, 480))];
        var suggestion = TrackLayerSuggester.Suggest(
        [
            new TrackLayerCandidate("drums", "Kit", TrackType.Drums, Line(36, 32)),
            new TrackLayerCandidate("sax", "Sax", TrackType.Wind, Line(67, 8)),
            new TrackLayerCandidate("bass", "Bass", TrackType.Melodic, Line(40, 4)),
        ]);

        // The drum track has the most notes, yet the pitched wind line is taken as the lead.
        Assert.Equal("sax", suggestion.DirectionTrackId);
        Assert.Equal("bass", suggestion.MovementTrackId);
    }
}
