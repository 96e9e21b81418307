using Tortarix.Generative.Contour;
using Tortarix.Generative.Markov;
using Tortarix.Generative.Transforms;
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative;

/// <summary>
/// Builds and runs one melody: a generator (the one <see cref="MelodyApproachFactory"/> gives
/// for an approach, or a Markov chain trained on given notes), then the contour and the
/// chord-tone lock over its notes, with the locked notes kept as they are. Every step returns a
/// new pipeline. Unset, the key is C major, the range 60-84 and the genre neutral.
/// </summary>
public sealed record MelodyPipeline
{
    private MelodyApproach Approach { get; init; }
    private IReadOnlyList<NoteEvent>? Source { get; init; }
    private int Order { get; init; } = 1;
    private GenreProfile Profile { get; init; } = GenreProfile.Neutral;
    private MusicalKey Key { get; init; } = MusicalKey.CMajor;
    private int LowMidi { get; init; } = 60;
    private int HighMidi { get; init; } = 84;
    private long LengthTicks { get; init; }
    private PhraseContour? Shape { get; init; }
    private IReadOnlyList<NoteEvent> Locked { get; init; } = [];
    private IReadOnlyList<HarmonicSlot> Chords { get; init; } = [];

    private MelodyPipeline()
    {
    }

    /// <summary>A pipeline that generates with the approach's generator.</summary>
    public static MelodyPipeline Using(MelodyApproach approach) => new() { Approach = approach };

    /// <summary>
    /// A pipeline that generates from a Markov chain of <paramref name="order"/> (pitch, plus a
    /// first-order rhythm chain) trained on <paramref name="source"/> in the pipeline's key.
    /// </summary>
    public static MelodyPipeline TrainedOn(IReadOnlyList<NoteEvent> source, int order) =>
        new() { Source = source, Order = order };

    public MelodyPipeline WithGenre(GenreProfile genre) => this with { Profile = genre };

    public MelodyPipeline InKey(MusicalKey key) => this with { Key = key };

    public MelodyPipeline Range(int lowMidi, int highMidi) => this with { LowMidi = lowMidi, HighMidi = highMidi };

    public MelodyPipeline Length(long ticks) => this with { LengthTicks = ticks };

    /// <summary>Moves each note to the scale tone nearest the contour (0-1 over the range).</summary>
    public MelodyPipeline WithContour(PhraseContour contour) => this with { Shape = contour };

    /// <summary>Notes that come back unchanged; generated notes keep out of their spans.</summary>
    public MelodyPipeline WithLockedNotes(IReadOnlyList<NoteEvent> notes) => this with { Locked = notes };

    /// <summary>The chords the generator follows and the chord-tone lock snaps to.</summary>
    public MelodyPipeline WithChords(IReadOnlyList<HarmonicSlot> chords) => this with { Chords = chords };

    /// <summary>The notes, ordered by start tick.</summary>
    public IReadOnlyList<NoteEvent> Generate(Random random)
    {
        var (generator, context) = Source is null
            ? MelodyApproachFactory.Create(Approach, Chords, Key, LengthTicks, LowMidi, HighMidi, Profile)
            : (Trained(), new GenerationContext
            {
                Scale = Key.Scale,
                Key = Key,
                LowMidi = LowMidi,
                HighMidi = HighMidi,
                LengthTicks = LengthTicks
            });

        IReadOnlyList<NoteEvent> notes = generator.Generate(context, random);
        var transformContext = new TransformContext
        {
            Scale = context.Scale,
            LowMidi = LowMidi,
            HighMidi = HighMidi,
            LengthTicks = LengthTicks,
            Progression = Chords,
        };
        // The contour sets the pitches first, so the lock snaps what the contour chose.
        if (Shape is not null)
        {
            notes = new ContourShapeTransform(Shape).Apply(notes, transformContext);
        }

        notes = new ChordToneLockTransform().Apply(notes, transformContext);

        // No generator reads GenerationContext.LockedNotes, so they are blended in here: a
        // generated note that overlaps a locked one (half-open spans) is dropped.
        return notes
            .Where(n => !Locked.Any(l => n.StartTick < l.EndTick && n.EndTick > l.StartTick))
            .Concat(Locked)
            .OrderBy(n => n.StartTick)
            .ToList();
    }

    private MarkovChainGenerator Trained()
    {
        var pattern = new Pattern("Source", LengthTicks);
        foreach (NoteEvent note in Source!)
        {
            pattern.AddNote(note);
        }

        var generator = new MarkovChainGenerator();
        generator.TrainFrom(pattern, Key.Scale, Order);
        return generator;
    }
}
