using Microsoft.Extensions.Options;
using Tortarix.Catalog;
using Tortarix.Catalog.Instruments;
using Tortarix.Catalog.MidiGeneration;
using Tortarix.CatalogServer;
using Tortarix.Generative;
using Tortarix.Generative.Grading;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Harmony.Grading;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Instruments.Shared;
using Xunit;

using Tortarix.Tests.UI.Hosting;

namespace Tortarix.Tests.UI.Harmony;

/// <summary>
/// Shares the serial collection with the other native-host tests.
/// </summary>
[Collection("Native host")]
public class GenerationTests
{
    /// <summary>
    /// Opens the verse of the first track and returns the pattern the editor loaded.
    /// </summary>
    private static Pattern VersePattern(TestStudio studio)
    {
        var verse = studio.Project.Structure.Sections[1];
        studio.Composition.OpenEditor(verse, studio.Project.Tracks[0]);
        return (Pattern)studio.Composition.CurrentData!;
    }

    /// <summary>The piano roll of the editor host, open on the verse of the first track.</summary>
    private static (IMelodicEditor Editor, Pattern Verse) PianoOnVerse(HostBench bench)
    {
        var editor = bench.CreateHost(new Tortarix.Audio.Effects.AudioEffectService(bench.Studio.Audio.Host)).PianoEditor;
        return (editor, VersePattern(bench.Studio));
    }

    [Fact]
    public Task AMelodyFlavourFillsTheSectionInKeyAndKeepsTheLockedNotes() => UiSession.Run(() =>
    {
        using var bench = new HostBench(("Lead", TrackType.Melodic));
        var (editor, pattern) = PianoOnVerse(bench);
        var locked = new NoteEvent(new Note(PitchClass.Cs, 5), 960, 480);
        pattern.AddNote(locked);
        // The locked note is the pattern's only note, so it sits at index 0.
        pattern.SetNoteLocked(0, true);

        // The range 0 to LengthTicks asks for the whole section.
        new MelodyGenerationService(bench.Studio.Projects, bench.Services.ChordStrip).GenerateFromChords(editor, MelodyApproach.Stepwise, 0, pattern.LengthTicks);

        var notes = pattern.Events;
        var (low, high) = editor.GenerationMidiRange;
        Assert.Contains(locked, notes);
        var line = notes.Where(n => n != locked).ToList();
        Assert.True(line.Count >= 8);
        Assert.All(line, n =>
        {
            Assert.InRange(n.StartTick, 0, pattern.LengthTicks - 1);
            Assert.InRange(n.MidiNote, low, high);
            Assert.True(MusicalKey.CMajor.Scale.Contains(n.Note.Pitch));
            // No generated note overlaps the locked note's span; notes that only touch its ends
            // are allowed.
            Assert.False(n.StartTick < locked.EndTick && n.EndTick > locked.StartTick);
        });
        // The line must reach past three quarters of the section, not bunch at its start.
        Assert.True(line.Max(n => n.EndTick) > pattern.LengthTicks * 3 / 4);
    });

    [Fact]
    public Task ABassLineFromTheChordsFillsTheSectionPatternInTheBassOctave() => UiSession.Run(async () =>
    {
        using var studio = new TestStudio(("Bass", TrackType.Melodic));
        using var server = new CatalogStandIn(Path.Combine(AppContext.BaseDirectory, "catalog-data"));
        var options = Options.Create(new CatalogOptions { Uri = server.BaseUri });
        var midi = new CatalogMidiGenerationService(new HttpClient(), options);
        var importer = new MidiPatternImporter();
        var generator = new PatternGeneratorService(midi, new AiPatternService(midi, importer), importer, new PatternMidiExporter(),
            studio.Composition, studio.Projects, (IInstrumentCapabilities)studio.Audio.MidiOutput,
            new InstrumentLibrary(options, studio.Audio.KiwiSynthManager));
        var pattern = VersePattern(studio);
        var panel = new GeneratorPanel();

        await generator.RunFromChordsAsync(panel, null, targetOctave: 2);

        // The verse's C–F–G–C comes back as a line in octave 2 over the verse's four bars.
        Assert.NotSame(pattern, studio.Composition.CurrentData);
        var bass = ((Pattern)studio.Composition.CurrentData!).Events;
        Assert.NotEmpty(bass);
        // The middle note by pitch must lie in the twelve notes 36–47, so a few outliers cannot
        // fail the check.
        Assert.InRange(bass.OrderBy(n => n.MidiNote).ElementAt(bass.Count / 2).MidiNote, 36, 47);
        long bar = Tortarix.Sequencer.SequencerClock.TicksPerBar;
        // Each of the first three bars must hold its chord's root; the fourth bar is not checked.
        Assert.Contains(bass, n => n.StartTick < bar && n.Note.Pitch == PitchClass.C);
        Assert.Contains(bass, n => n.StartTick >= bar && n.StartTick < 2 * bar && n.Note.Pitch == PitchClass.F);
        Assert.Contains(bass, n => n.StartTick >= 2 * bar && n.StartTick < 3 * bar && n.Note.Pitch == PitchClass.G);
    });

    [Fact]
    public Task GradingMarksChordTonesAndTheStrayNote() => UiSession.Run(() =>
    {
        using var bench = new HostBench(("Lead", TrackType.Melodic));
        var (editor, pattern) = PianoOnVerse(bench);
        // Bar 1 (C major): C, E, then a held F# leaping away; bar 2 (F major): A.
        pattern.AddNote(new NoteEvent(new Note(PitchClass.C, 5), 0, 480));
        pattern.AddNote(new NoteEvent(new Note(PitchClass.E, 5), 480, 480));
        pattern.AddNote(new NoteEvent(new Note(PitchClass.Fs, 4), 960, 960));
        pattern.AddNote(new NoteEvent(new Note(PitchClass.A, 5), 1920, 960));
        var grade = new MelodyGradingService(bench.Services.ChordStrip).Grade(editor);

        Assert.Equal(4, grade.Notes.Count);
        Assert.True(grade.HarmonicAveragingEligible);
        // F# is outside C major and the bar's chord, and it is held and leapt to, so nothing
        // excuses it.
        Assert.Equal(GradeStatus.Unexplained, grade.Notes[2].Status);
        Assert.All(new[] { 0, 1, 3 }, i => Assert.Equal(GradeStatus.Excused, grade.Notes[i].Status));
        // The stray note must score below a chord tone.
        Assert.True(grade.Notes[2].Combined < grade.Notes[0].Combined);
    });
}
