using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Microsoft.Extensions.Options;
using Avalonia.VisualTree;
using Tortarix.Audio.Effects;
using Tortarix.Catalog;
using Tortarix.Catalog.Instruments;
using Tortarix.Catalog.Patterns;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Instruments.Guitar;
using Xunit;

namespace Tortarix.Tests.UI.Instruments;

public class GuitarEditorTests
{
    private static GuitarEditorV2 Editor(TestStudio studio)
    {
        // Both paths are fixed temp folder names that nothing in these tests creates.
        var options = Options.Create(new CatalogOptions
        {
            PatternsPath = Path.Combine(Path.GetTempPath(), "tortarix-no-patterns"),
            InstrumentsPath = Path.Combine(Path.GetTempPath(), "tortarix-no-instruments"),
        });
        var editor = new GuitarEditorV2(studio.Projects, studio.Composition, new PatternStore(options), new AudioEffectService(studio.Audio.Host),
            studio.Transport, studio.Audio.MidiOutput, (IInstrumentCapabilities)studio.Audio.MidiOutput,
            new HarmonicChordStripService(studio.Bus, studio.Projects),
            new InstrumentLibrary(options, studio.Audio.KiwiSynthManager), studio.Audio.InstrumentLoader);
        // The editor only reacts to the bus after Subscribe, so OpenEditor must come after this.
        editor.Subscribe(studio.Bus);
        return editor;
    }

    [Fact]
    public Task Guitar_ChordsAreEnteredBarByBarAndABarTakesItsOwnStrum() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Guitar", TrackType.Guitar));
        var editor = Editor(studio);
        var window = new Window { Width = 900, Height = 600, Content = editor };
        window.Show();
        var guitar = studio.Project.Tracks[0];
        var verse = studio.Project.Structure.Sections[1];
        studio.Composition.OpenEditor(verse, guitar);
        var pattern = (GuitarSectionPattern)guitar.GetPlacementAt(studio.Composition.SectionStartTick(verse))!.Pattern;

        // A numpad digit opens the chord pad on the first bar; each pick fills a bar and moves on.
        editor.HandleKeyDown(new KeyEventArgs { Key = Key.NumPad1 });
        editor.HandleKeyDown(new KeyEventArgs { Key = Key.NumPad4 });
        // In the project's key, digit 1 gave C in bar 0 and digit 4 gave F in bar 1; Escape closes
        // the pad.
        editor.HandleKeyDown(new KeyEventArgs { Key = Key.Escape });

        long bar = SequencerClock.TicksPerBar;
        Assert.Equal([(Chord.Major(PitchClass.C), 0L, bar), (Chord.Major(PitchClass.F), bar, bar)],
            pattern.Chords.EventsOrdered().Select(e => (e.Chord, e.StartTick, e.DurationTicks)));

        // A click on the second bar's strum cell opens the strum picker; Enter takes its first pattern.
        var timeline = editor.Timeline;
        // Metrics from the timeline's width and bar count place the click mid-bar in bar index 1,
        // 8 px below the strum row's top.
        var m = new GuitarBarMetrics(timeline.Bounds.Width, timeline.VM.TotalBars);
        var cell = timeline.TranslatePoint(new Point(m.BarLeft(1) + m.BarWidth / 2, m.StrummingTop + 8), window)!.Value;
        window.MouseDown(cell, MouseButton.Left);
        window.MouseUp(cell, MouseButton.Left);
        editor.HandleKeyDown(new KeyEventArgs { Key = Key.Enter });

        var strum = Assert.Single(pattern.PerBarStrumOverrides);
        // Bar keys are zero-based, so 1 is the second bar.
        Assert.Equal(1, strum.Key);
        // Four bars, of which only the second has its own strum.
        Assert.Equal([null, strum.Value.Name, null, null], timeline.VM.BarStrumNames);
        window.Close();
    });

    [Fact]
    public Task Guitar_TheHeadersChooserGivesTheTrackAnInstrument() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Guitar", TrackType.Guitar));
        var window = new Window { Width = 900, Height = 600, Content = Editor(studio) };
        window.Show();
        var guitar = studio.Project.Tracks[0];
        studio.Composition.OpenEditor(studio.Project.Structure.Sections[1], guitar);

        // The chooser's button opens the navigator, where a click on the built-in guitar takes it.
        var chooser = window.GetVisualDescendants().OfType<Button>().Single(b => b.Flyout is Flyout);
        void Click(Visual target)
        {
            // Clicks 4 px in from the left edge, vertically centred.
            var at = target.TranslatePoint(new Point(4, target.Bounds.Height / 2), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }
        Click(chooser);
        // Last picks the final text block with that label if several match.
        Click(((Control)((Flyout)chooser.Flyout!).Content!).GetVisualDescendants().OfType<TextBlock>().Last(t => t.Text == "KiwiSynth — Clean Guitar [Synth]"));

        Assert.Equal("synth:kiwisynth:clean-guitar", guitar.InstrumentId);
        // Loading the instrument gives the track a native id.
        Assert.True(guitar.NativeTrackId > 0);
        // The button label drops the list's bracketed tag and keeps two spaces before the arrow.
        Assert.Equal("KiwiSynth — Clean Guitar  ▾", chooser.Content);
        window.Close();
    });
}
