using Tortarix.Projects.Recommendations;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Xunit;

namespace Tortarix.Tests.Projects;

public class RecommendationEngineTests
{
    private static RecommendationContext Context(long cursorTick = 0)
    {
        // C, E and G as quarter notes in a 1920-tick bar: a C major arpeggio.
        var pattern = new Pattern("verse", 1920);
        pattern.AddNote(new NoteEvent(Note.FromMidi(60), 0, 480));
        pattern.AddNote(new NoteEvent(Note.FromMidi(64), 480, 480));
        pattern.AddNote(new NoteEvent(Note.FromMidi(67), 960, 480));
        return new RecommendationContext
        {
            Key = MusicalKey.CMajor,
            Track = new Track("Piano") { Type = TrackType.Melodic },
            TrackPattern = pattern,
            LastNote = PitchClass.G,
            LastChord = Chord.Dominant7th(PitchClass.G),
            CursorTick = cursorTick,
            HarmonicProgression = [new HarmonicSlot(Chord.Major(PitchClass.C), 0, 1920)],
        };
    }

    [Fact]
    public void ChordNoteAndDurationRecommendationsFollowTheKey()
    {
        var engine = new RecommendationEngine();

        var chords = engine.RecommendChords(Context(), InstrumentTraits.Piano);
        // One chord for each of the seven diatonic roots of C major.
        Assert.Equal(7, chords.Count);
        Assert.Equal(SuggestionRating.Good, chords.Single(c => c.Chord.Root == PitchClass.C).Rating);
        Assert.All(chords, c => Assert.True(MusicalKey.CMajor.Scale.Contains(c.Chord.Root)));

        var notes = engine.RecommendNotes(Context(), InstrumentTraits.Piano);
        Assert.Equal(SuggestionRating.Good, notes.Single(n => n.Pitch == PitchClass.E).Rating);
        // C# is outside C major.
        Assert.Equal(SuggestionRating.Poor, notes.Single(n => n.Pitch == PitchClass.Cs).Rating);

        // On the downbeat the longer notes fit; off the grid they do not.
        var onBeat = new RecommendationEngine().RecommendDurations(Context(), 0);
        Assert.Equal(SequencerClock.Durations, onBeat.Select(d => d.DurationTicks));
        Assert.Equal(SuggestionRating.Good, onBeat.Single(d => d.DurationTicks == SequencerClock.WholeNote).Rating);
        // Tick 120 is a quarter of a 480-tick beat past the downbeat.
        var offBeat = engine.RecommendDurations(Context(120), 120);
        Assert.Equal(SuggestionRating.Poor, offBeat.Single(d => d.DurationTicks == SequencerClock.WholeNote).Rating);
        Assert.Equal(SuggestionRating.Good, offBeat.Single(d => d.DurationTicks == SequencerClock.SixteenthNote).Rating);
    }

    [Fact]
    public void CatalogProgressionsSteerTheNextChord()
    {
        // This is set on the type, not on an engine, so it applies to the engines created below.
        // It is the I–vi–IV–V progression.
        RecommendationEngine.SetChordProgressions([[1, 6, 4, 5]]);
        var pattern = new Pattern("verse", 3840);
        // C major then A minor, held long enough to be read as two chords.
        foreach (var midi in new[] { 60, 64, 67 }) pattern.AddNote(new NoteEvent(Note.FromMidi(midi), 0, 1920));
        foreach (var midi in new[] { 57, 60, 64 }) pattern.AddNote(new NoteEvent(Note.FromMidi(midi), 1920, 1920));

        var chords = new RecommendationEngine().RecommendChords(Context() with { TrackPattern = pattern, LastChord = Chord.Minor(PitchClass.A) }, InstrumentTraits.Piano);

        // After I (C) and vi (A minor), the catalog's next degree is IV, which in C major is F.
        Assert.Equal(PitchClass.F, chords[0].Chord.Root);
    }
}
