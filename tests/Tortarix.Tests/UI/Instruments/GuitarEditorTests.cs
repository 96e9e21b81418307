using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Microsoft.Extensions.Options;
using Tortarix.Audio.Effects;
using Tortarix.Catalog;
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
    [Fact]
    public Task Guitar_ChordsAreEnteredBarByBarAndABarTakesItsOwnStrum() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Guitar", TrackType.Guitar));
        var patterns = new PatternStore(Options.Create(new CatalogOptions { PatternsPath = Path.Combine(Path.GetTempPath(), "tortarix-no-patterns") }));
        var editor = new GuitarEditorV2(studio.Projects, studio.Composition, patterns, new AudioEffectService(studio.Audio.Host),
            studio.Transport, studio.Audio.MidiOutput, (IInstrumentCapabilities)studio.Audio.MidiOutput,
            new HarmonicChordStripService(studio.Bus, studio.Projects));
        editor.Subscribe(studio.Bus);
        var window = new Window { Width = 900, Height = 600, Content = editor };
        window.Show();
        var guitar = studio.Project.Tracks[0];
        var verse = studio.Project.Structure.Sections[1];
        studio.Composition.OpenEditor(verse, guitar);
        var pattern = (GuitarSectionPattern)guitar.GetPlacementAt(studio.Composition.SectionStartTick(verse))!.Pattern;

        // A numpad digit opens the chord pad on the first bar; each pick fills a bar and moves on.
        editor.HandleKeyDown(new KeyEventArgs { Key = Key.NumPad1 });
        editor.HandleKeyDown(new KeyEventArgs { Key = Key.NumPad4 });
        editor.HandleKeyDown(new KeyEventArgs { Key = Key.Escape });

        long bar = SequencerClock.TicksPerBar;
        Assert.Equal([(Chord.Major(PitchClass.C), 0L, bar), (Chord.Major(PitchClass.F), bar, bar)],
            pattern.Chords.EventsOrdered().Select(e => (e.Chord, e.StartTick, e.DurationTicks)));

        // A click on the second bar's strum cell opens the strum picker; Enter takes its first pattern.
        var timeline = editor.Timeline;
        var m = new GuitarBarMetrics(timeline.Bounds.Width, timeline.VM.TotalBars);
        var cell = timeline.TranslatePoint(new Point(m.BarLeft(1) + m.BarWidth / 2, m.StrummingTop + 8), window)!.Value;
        window.MouseDown(cell, MouseButton.Left);
        window.MouseUp(cell, MouseButton.Left);
        editor.HandleKeyDown(new KeyEventArgs { Key = Key.Enter });

        var strum = Assert.Single(pattern.PerBarStrumOverrides);
        Assert.Equal(1, strum.Key);
        Assert.Equal([null, strum.Value.Name, null, null], timeline.VM.BarStrumNames);
        window.Close();
    });
}
