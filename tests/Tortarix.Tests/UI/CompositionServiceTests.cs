using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Xunit;

namespace Tortarix.Tests.UI;

public class CompositionServiceTests
{
    [Fact]
    public Task Selection_IsAnnouncedWithTheEditorContextOfTheSectionPattern() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic), ("Beat", TrackType.Drums));
        var changes = new List<TrackChangedMessage>();
        studio.Bus.Subscribe<TrackChangedMessage>(changes.Add);
        var sections = new List<SectionChangedMessage>();
        studio.Bus.Subscribe<SectionChangedMessage>(sections.Add);

        var beat = studio.Project.Tracks[1];
        // In the test studio's structure, index 1 is the verse and index 2 the chorus, as the
        // section names asserted below show.
        var chorus = studio.Project.Structure.Sections[2];
        studio.Composition.OpenEditor(chorus, beat);
        studio.Composition.SelectSection(studio.Project.Structure.Sections[1]);

        // Only OpenEditor announces a track change. SelectSection afterwards publishes a section
        // change only and keeps the current track.
        var opened = Assert.Single(changes);
        Assert.Same(beat, opened.Track);
        Assert.Equal(TrackType.Drums, opened.Context.TrackType);
        Assert.Equal("Chorus", opened.Context.SectionName);
        // The editor context holds the pattern placed on the drum track at the chorus start tick.
        Assert.Same(beat.GetPlacementAt(studio.Composition.SectionStartTick(chorus))!.Pattern, opened.Context.Pattern);
        Assert.Equal("Verse", Assert.Single(sections).Context.SectionName);
        Assert.Same(beat, studio.Composition.CurrentTrack);
    });

    [Fact]
    public Task Play_StartsAtTheSelectedSectionAndReportsTicksRelativeToIt() => UiSession.Run(async () =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic));
        var verse = studio.Project.Structure.Sections[1];
        long verseStart = studio.Composition.SectionStartTick(verse);
        // A note through the verse keeps playback going past the first ticks.
        ((Pattern)studio.Project.Tracks[0].GetPlacementAt(verseStart)!.Pattern)
            .AddNote(new NoteEvent(new Tortarix.Theory.Core.Note(Tortarix.Theory.Core.PitchClass.C, 4), 960, verse.LengthTicks - 960));
        studio.Composition.SelectSection(verse);
        // Before any playback the absolute playhead is negative.
        Assert.True(studio.Composition.AbsolutePlayheadTick < 0);

        // The InRange checks below expect playback to begin 480 ticks into the verse. The upper
        // bound of 960 ticks past that leaves slack for a slow delay.
        studio.Composition.Play(120, null, 480);
        await Task.Delay(50);
        Assert.True(studio.Composition.IsPlaying);
        Assert.InRange(studio.Composition.AbsolutePlayheadTick, verseStart + 480, verseStart + 480 + 960);
        // The relative tick is the absolute tick minus the verse start.
        Assert.InRange(studio.Composition.RelativePlayheadTick, 480, 480 + 960);

        studio.Composition.Stop();
        Assert.False(studio.Composition.IsPlaying);
    });

    [Fact]
    public Task GhostNotes_AreTheSectionChordsUnlessAnotherTrackIsTheSource() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Lead", TrackType.Melodic), ("Bass", TrackType.Melodic));
        var bass = studio.Project.Tracks[1];
        var verse = studio.Project.Structure.Sections[1];
        var bassPattern = (Pattern)bass.GetPlacementAt(studio.Composition.SectionStartTick(verse))!.Pattern;
        bassPattern.AddNote(new NoteEvent(new Tortarix.Theory.Core.Note(Tortarix.Theory.Core.PitchClass.E, 2), 240, 240));
        studio.Composition.OpenEditor(verse, studio.Project.Tracks[0]);

        // Verse bars hold C, F, G and C major: three tones each, section-relative.
        var chordTones = studio.Composition.GhostNotes;
        // Four bars of three chord tones make 12 ghost notes.
        Assert.Equal(12, chordTones.Count);
        Assert.Equal(0, chordTones.Min(n => n.StartTick));
        // The F chord of the second bar starts exactly one bar into the section.
        Assert.Contains(chordTones, n => n.Note.Pitch == Tortarix.Theory.Core.PitchClass.F && n.StartTick == Tortarix.Sequencer.SequencerClock.TicksPerBar);

        IReadOnlyList<NoteEvent>? announced = null;
        // The subscription comes before the source switch, so the announcement is caught.
        studio.Bus.Subscribe<GhostNotesChangedMessage>(m => announced = m.GhostNotes);
        studio.Composition.SetGhostNoteSource(bass.Id);
        // With the bass as the source, its single note at 240 becomes the only ghost note.
        Assert.Equal(240, Assert.Single(announced!).StartTick);
    });
}
