/*
 * Drives the arrangement views headlessly through clicks on their drawing surfaces and checks the
 * project model they change. The sections grid adds, renames and opens tracks; the project service
 * moves sections and replaces the arrangement; the free-form grid adds, drags and renames clips.
 * Click positions come from the grid geometry given in the tests' comments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Song.Arrangement;
using Xunit;

namespace Tortarix.Tests.UI.Song;

public class ArrangementTests
{
    /// <summary>
    /// Both grids are built each time; the mode passed to ArrangementModeService decides which one
    /// ActiveView returns.
    /// </summary>
    private static ArrangementHost Host(TestStudio studio, ArrangementMode mode) => new(
        new ArrangementGrid(studio.Projects, studio.Composition, studio.Bus),
        new FreeFormArrangementGrid(studio.Projects, studio.Composition, studio.Bus),
        new ArrangementModeService(mode));

    [Fact]
    public Task Grid_AddsATrack_RenamesIt_AndOpensACellsEditor() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic));
        var host = Host(studio, ArrangementMode.Sections);
        // The host only raises the request, so the test wires it to the project service to make
        // the track appear.
        host.AddTrackRequested += () => studio.Projects.AddTrack();
        var opened = new List<(SectionRegion, Track)>();
        host.OpenEditorRequested += (section, track) => opened.Add((section, track));
        var window = SongUi.Show(host);
        var surface = Assert.IsType<ArrangementGrid>(host.ActiveView).Surface;

        // Rows start at y = 28 and are 48 high; "+ Track" sits under the last one; columns start at x = 110, 112 wide.
        SongUi.Click(window, surface, new Point(50, 100));
        // Skip(1) leaves out Keys: exactly one track must have been added.
        var added = Assert.Single(studio.Project.Tracks.Skip(1));

        // After the add, y = 100 lies in row 1 (76 to 124), the new track, and x = 30 is on its
        // name.
        SongUi.DoubleClick(window, surface, new Point(30, 100));
        var name = SongUi.All<TextBox>(window).Single();
        // The flyout opens with the old name focused and selected, so typing replaces it.
        Assert.True(name.IsFocused);
        // The selection spans the whole text, so typing replaces the old name.
        Assert.Equal(name.Text!.Length, name.SelectionEnd - name.SelectionStart);
        name.Text = "Pads";
        // Enter commits the flyout's text as the track's name.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.Equal("Pads", added.Name);

        // Columns start at 110 and are 112 wide, so x = 270 is in column 1 (222 to 334), the
        // verse, on the new track's row.
        SongUi.DoubleClick(window, surface, new Point(270, 100));
        var verse = studio.Project.Structure.Sections[1];
        Assert.Equal((verse, added), Assert.Single(opened));
        Assert.Same(added, studio.Composition.CurrentTrack);
        Assert.Same(verse, studio.Composition.CurrentSection);
    });

    [Fact]
    public Task AMovedSection_TakesItsContent_AndANewArrangementGivesEveryTrackItsPatterns() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic), ("Take", TrackType.AudioClip));
        var sections = studio.Project.Structure.Sections;
        var keys = studio.Project.Tracks[0];
        long bar = SequencerClock.TicksPerBar;
        // The verse becomes 6 bars while the intro stays 4, so the verse starts at bar 4 and the
        // two section lengths differ once moved.
        studio.Projects.SetSectionLength(sections[1], 6);
        var intro = keys.GetPlacementAt(0)!.Pattern;
        var verse = keys.GetPlacementAt(4 * bar)!.Pattern;

        // The verse (6 bars) moves before the intro (4 bars): each keeps its own pattern.
        studio.Projects.MoveSection(1, 0);
        Assert.Same(verse, keys.GetPlacementAt(0)!.Pattern);
        // After the move, the 4-bar intro starts where the 6-bar verse ends.
        Assert.Same(intro, keys.GetPlacementAt(6 * bar)!.Pattern);

        // Two new sections of 4 and 8 bars.
        studio.Projects.ReplaceArrangement([("A", Tortarix.Genre.Model.SectionRole.Verse, 4), ("B", Tortarix.Genre.Model.SectionRole.Chorus, 8)]);
        // Every track needs a placement at the start of each new section: ticks 0 and 4 bars.
        Assert.All(studio.Project.Tracks, t => Assert.Equal([0, 4 * bar], t.Placements.Select(p => p.StartTick)));
    });

    [Fact]
    public Task FreeForm_AddsAClipAfterTheSongAndMovesIt() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic));
        var host = Host(studio, ArrangementMode.FreeForm);
        var opened = new List<PatternPlacement>();
        host.OpenClipRequested += (_, placement) => opened.Add(placement);
        var window = SongUi.Show(host);
        var surface = Assert.IsType<FreeFormArrangementGrid>(host.ActiveView).Surface;
        long bar = SequencerClock.TicksPerBar;
        // Maps bars to the surface's x: a 110-pixel margin, then 28 pixels a bar.
        double X(double bars) => 110 + bars * 28;

        // The three sections fill bars 0–12; a double click on bar 14 of the lane adds a 4-bar clip there.
        SongUi.DoubleClick(window, surface, new Point(X(14.2), 50));
        var clip = Assert.Single(opened);
        Assert.Equal(14 * bar, clip.StartTick);
        Assert.Equal(4 * bar, clip.LengthTicks);
        Assert.Contains(clip, studio.Project.Tracks[0].Placements);

        // Grabbed one bar in and dropped four bars later, it snaps to bar 18.
        SongUi.Drag(window, SongUi.At(window, surface, new Point(X(15), 50)), SongUi.At(window, surface, new Point(X(19), 50)));
        Assert.Equal(18 * bar, clip.StartTick);

        // Its menu's Rename opens with the clip's name focused and selected.
        var onClip = SongUi.At(window, surface, new Point(X(19), 50));
        window.MouseDown(onClip, MouseButton.Right);
        window.MouseUp(onClip, MouseButton.Right);
        SongUi.All<MenuItem>(window).First(i => "Rename…".Equals(i.Header)).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        var name = SongUi.All<TextBox>(window).Single();
        Assert.True(name.IsFocused);
        Assert.Equal(name.Text!.Length, name.SelectionEnd - name.SelectionStart);
    });
}
