/*
 * Runs the drum step editor, its toolbar, the section preview, the kit dialog, the Kiwipulse
 * button and the idle service in headless Avalonia windows. It checks what mouse, key and button
 * input does to the drum track's pattern and to the engine. Bench opens the verse of a one-track
 * TestStudio and wires the editor and toolbar to it. It also turns lane and step numbers into
 * window points with the layout arithmetic in Pad. Each test runs inside UiSession.Run.
 * CountingHost forwards every call to a real Kiwipulse host while counting Poll.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Instruments.Drums;
using Tortarix.UI.Instruments.Drums.Kiwipulse;
using Xunit;

namespace Tortarix.Tests.UI.Drums;

/// <summary>The drum step editor and its toolbar on the verse of a drum track, wired as the pattern picker wires them.</summary>
[Collection("Native host")]
public class DrumEditorTests
{
    /// <summary>
    /// Owns the studio and window for one test. Dispose closes the window before disposing the
    /// studio.
    /// </summary>
    private sealed class Bench : IDisposable
    {
        public TestStudio Studio { get; } = new(("Beat", TrackType.Drums));
        public Window Window { get; }
        public DrumStepEditor Editor { get; }
        public DrumEditorToolbar Toolbar { get; } = new();
        public Track Beat => Studio.Project.Tracks[0];
        /// <summary>
        /// Read from the composition on every access, so it always gives whatever pattern the
        /// composition currently holds.
        /// </summary>
        public DrumPattern Pattern => (DrumPattern)Studio.Composition.CurrentData!;

        public Bench()
        {
            // Opening section 1 for the drum track is what gives the composition the CurrentData
            // that Pattern casts to DrumPattern two lines below.
            Studio.Composition.OpenEditor(Studio.Project.Structure.Sections[1], Beat);
            Editor = new DrumStepEditor(Studio.Transport, () => Studio.Composition.CurrentTrack, new DrumPieceService(Studio.Projects), Studio.Audio.Kiwipulse);
            Editor.VM.TotalBars = 4;
            Editor.VM.Pattern = Pattern;
            // The delegate resolves the current section and track for editing. It yields null,
            // through as, when the result is not a DrumPattern.
            Editor.VM.RequestEdit = async () =>
                await Studio.Composition.ResolveForEditing(Studio.Composition.CurrentSection, Studio.Composition.CurrentTrack) as DrumPattern;
            // The toolbar gets the same view model and track lookup as the editor, so its buttons
            // act on the pattern the editor shows.
            Toolbar.Attach(Editor.VM, () => Studio.Composition.CurrentTrack);
            var dock = new DockPanel();
            // The toolbar docks on top. The editor, added last, fills the rest and so spans the
            // 1000 px window width that Pad's arithmetic uses.
            DockPanel.SetDock(Toolbar, Dock.Top);
            dock.Children.Add(Toolbar);
            dock.Children.Add(Editor);
            Window = new Window { Width = 1000, Height = 700, Content = dock };
            Window.Show();
            // Draining the dispatcher lets layout run, so TranslatePoint in Pad works from real
            // bounds.
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>The window point over a step pad (lanes 34 px tall under the 18 px ruler; the grid from x 180 to 16 px before the edge).</summary>
        public Point Pad(int voice, int step, double dy = 0) =>
            Editor.TranslatePoint(new Point(180 + (step + 0.5) * (1000 - 196) / 16.0, 18 + voice * 34 + 17 + dy), Window)!.Value;

        /// <summary>
        /// A press and release at the same point, with no move in between.
        /// </summary>
        public void Click(Point at, MouseButton button = MouseButton.Left, RawInputModifiers mods = RawInputModifiers.None)
        {
            Window.MouseDown(at, button, mods);
            Window.MouseUp(at, button, mods);
        }

        /// <summary>
        /// Raises Click on the first toolbar button whose content is exactly this text, with no
        /// pointer input. First throws if no button matches.
        /// </summary>
        public void Press(string content) =>
            Toolbar.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == content)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        public void Dispose()
        {
            Window.Close();
            Studio.Dispose();
        }
    }

    [Fact]
    public Task Clicks_ToggleStepsOnAndOff() => UiSession.Run(() =>
    {
        using var bench = new Bench();
        // Pad(1, 4) gives x = 180 + 4.5 * 804 / 16 ≈ 406.1 and y = 18 + 34 + 17 = 69 in editor
        // coordinates: the centre of lane 1's pad on step 4.
        bench.Click(bench.Pad(1, 4));
        Assert.True(bench.Pattern.Steps[1, 4]);
        // A right click on the same pad clears the step that the left click set.
        bench.Click(bench.Pad(1, 4), MouseButton.Right);
        Assert.False(bench.Pattern.Steps[1, 4]);
    });

    [Fact]
    public Task NoteEntry_TypedDigitsBecomeTheVoicesMidiNote() => UiSession.Run(() =>
    {
        using var bench = new Bench();
        // Lane 0 goes into note entry, and the editor takes focus so the key presses reach it.
        bench.Editor.VM.StartNoteEdit(0);
        bench.Editor.Focus();
        // The top-row 4 and keypad 1 both count as digits, giving 41, and Enter commits the number
        // as lane 0's MIDI note.
        foreach (var key in new[] { Key.D4, Key.NumPad1, Key.Enter })
            bench.Window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
        Assert.Equal(41, bench.Pattern.Voices[0].MidiNote);
    });

    [Fact]
    public Task DragsWheelAndSubrow_SetVelocityChanceAndLock() => UiSession.Run(() =>
    {
        using var bench = new Bench();
        // Setting the step first means the drag starts from the step's velocity, 0.8 by the
        // expected value below.
        bench.Click(bench.Pad(0, 2));
        // A drag down one lane of the three-lane scale lowers the velocity by a third of the range.
        bench.Window.MouseDown(bench.Pad(0, 2), MouseButton.Left);
        bench.Window.MouseMove(bench.Pad(0, 2, 34), RawInputModifiers.LeftMouseButton);
        bench.Window.MouseUp(bench.Pad(0, 2, 34), MouseButton.Left);
        // Expected 0.8 - 0.333 ≈ 0.467, to three decimal places.
        Assert.Equal(0.8f - 1 / 3f, bench.Pattern.Velocities[0, 2], 3);

        // One Alt wheel step down leaves the step's chance at 95.
        bench.Window.MouseWheel(bench.Pad(0, 2), new Vector(0, -1), RawInputModifiers.Alt);
        Assert.Equal(95, bench.Pattern.Probability[0, 2]);

        // A lock row opens under the lane; a click at the top of its track locks the parameter to +1.
        bench.Editor.VM.ToggleLockSubrow(0, 3);
        // Pad(0, 2, 21) gives y = 18 + 17 + 21 = 56, which is 4 px below lane 0's bottom edge at
        // 18 + 34 = 52, so the click lands at the top of the new row.
        bench.Click(bench.Pad(0, 2, 17 + 4));
        Assert.Equal(new DrumStepParameterOffset(3, 1f), Assert.Single(bench.Pattern.StepSounds[0, 2]!.Offsets));
    });

    [Fact]
    public Task Toolbar_AddsAFillAndAnAccentLayerThatPlayInTheirBars() => UiSession.Run(() =>
    {
        using var bench = new Bench();
        // The hit on lane 0, step 0 comes before + Fill and still shows in the fill, so the fill
        // starts from the groove's steps. The hit on lane 1, step 12 comes after and lands only in
        // the fill.
        bench.Click(bench.Pad(0, 0));
        bench.Press("+ Fill");
        bench.Click(bench.Pad(1, 12));
        bench.Press("+ Accent");
        bench.Press("▶");

        var pattern = bench.Pattern;
        Assert.True(pattern.Fill!.Steps[0, 0] && pattern.Fill.Steps[1, 12]);
        Assert.False(pattern.Steps[1, 12]);
        var accent = Assert.Single(pattern.Accents);
        Assert.Equal(3, accent.PlayEveryNBars);
        Assert.Equal(DrumStepEditorViewModel.Tab.Accent, bench.Editor.VM.ActiveTab);
        // Bar index 3, the last of four, holds only the fill. Bar index 2, the third bar, holds
        // the groove and accent 0, consistent with an accent every third bar.
        Assert.Equal([DrumLayer.Fill], DrumSectionLayers.LayersInBar(pattern, 3, 4));
        Assert.Equal([DrumLayer.Groove, DrumLayer.Accent(0)], DrumSectionLayers.LayersInBar(pattern, 2, 4));
    });

    [Fact]
    public Task SectionPreview_WashesTheActiveBarOverItsCells() => UiSession.Run(() =>
    {
        // Built without Bench: the default kit over four bars, with bar index 1 active.
        var preview = new DrumSectionPreview();
        preview.VM.Pattern = DrumPattern.DefaultKit();
        preview.VM.TotalBars = 4;
        preview.VM.ActiveBarIndex = 1;
        var window = Song.SongUi.Show(preview, 800, 300);
        var m = new DrumPreviewMetrics(preview.Bounds.Width, 4, 16, 6, 1920, 1, 0);
        // Samples one pixel at the centre of the first step of the top lane in the given bar. The
        // metrics are built from the preview's laid-out width.
        uint Cell(int bar) => Song.MixerTests.Pixel(window, Song.SongUi.At(window, preview, new Point(m.BarLeft(bar) + m.StepWidth / 2, m.LanesTop + m.RowHeight / 2)));

        // The same empty cell in the active bar and in the next one.
        Assert.NotEqual(Cell(2), Cell(1));
        window.Close();
    });

    [Fact]
    public Task KitDialog_ReturnsTheEditedVoices() => UiSession.Run(async () =>
    {
        using var bench = new Bench();
        // The last argument casts the MIDI output to IInstrumentCapabilities, and that cast throws
        // if the output does not implement it.
        var dialog = new DrumKitConfigDialog(bench.Pattern.Voices, bench.Studio.Audio.MidiOutput, bench.Beat, (Tortarix.Sequencer.Midi.IInstrumentCapabilities)bench.Studio.Audio.MidiOutput);
        // ShowDialog returns a task at once, and the task is awaited after OK below. RunJobs lets
        // the dialog open and build its rows before the buttons are searched for.
        var shown = dialog.ShowDialog<List<DrumVoice>?>(bench.Window);
        Dispatcher.UIThread.RunJobs();
        Button Find(string content) => dialog.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == content);
        Find("×").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));      // the kick's row
        Find("+ Add Voice").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Find("OK").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var voices = await shown;
        // The expected list is the pattern's voices minus the first, plus the Percussion voice on
        // note 60 that + Add Voice adds.
        Assert.Equal(bench.Pattern.Voices.Skip(1).Append(new DrumVoice(DrumVoiceRole.Percussion, 60)), voices);
    });

    [Fact]
    public Task KiwipulseButton_PutsTheTrackOnTheKitWithItsLanes() => UiSession.Run(() =>
    {
        using var bench = new Bench();
        bench.Click(bench.Pad(1, 4)); // a snare hit
        // Clicking the centre of this button is what the asserts below follow: the track takes the
        // Kiwipulse instrument and its kit.
        var button = new KiwipulseButton(bench.Studio.Audio.Kiwipulse, bench.Studio.Composition,
            bench.Studio.Audio.InstrumentLoader, bench.Studio.Projects, new KiwipulseKitSync());
        var window = new Window { Width = 200, Height = 100, Content = button };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The centre of the button in window coordinates, taken after RunJobs has laid it out.
        var centre = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);

        var session = bench.Studio.Audio.Kiwipulse.SessionFor(bench.Beat);
        Assert.Equal(KiwipulseInstrument.Id, bench.Beat.InstrumentId);
        Assert.True(session.HasKit);
        // The track's drum config now lists the kit's drums by MIDI note, in kit order, and the
        // open pattern holds the same voices.
        var voices = bench.Beat.GetConfig<DrumTrackConfig>()!.Voices;
        Assert.Equal(session.Drums.Select(d => d.MidiNote), voices.Select(v => v.MidiNote));
        var pattern = bench.Pattern;
        Assert.Equal(voices, pattern.Voices);
        // The snare hit on step 4 survives the switch. It is looked up on whichever lane now has
        // the Snare role, not on lane 1.
        Assert.True(pattern.Steps[Array.FindIndex(pattern.Voices, v => v.Role == DrumVoiceRole.Snare), 4]);
        window.Close();
    });

    [Fact]
    public Task IdleService_PollsTheEngineUntilDisposed() => UiSession.Run(async () =>
    {
        using var studio = new TestStudio();
        var host = CountingHost.Wrap(studio.Audio.Kiwipulse);
        // The proxy is handed in place of the studio's Kiwipulse host. The cast is needed because
        // its static type is CountingHost.
        using (new KiwipulseIdleService((IKiwipulseHost)host))
        {
            // 200 ms has to produce at least one Poll. After disposal, a further 100 ms must add
            // none.
            await Task.Delay(200);
            Assert.True(host.Polls > 0);
        }
        int polls = host.Polls;
        await Task.Delay(100);
        Assert.Equal(polls, host.Polls);
    });

    /// <summary>Forwards to the real engine host and counts its Poll calls.</summary>
    public class CountingHost : DispatchProxy
    {
        /// <summary>
        /// The host that every call is forwarded to, set by Wrap right after the proxy is created.
        /// </summary>
        private IKiwipulseHost _inner = null!;
        public int Polls;

        /// <summary>
        /// Create returns the proxy typed as IKiwipulseHost. The object is a CountingHost, so the
        /// cast reaches _inner and Polls.
        /// </summary>
        public static CountingHost Wrap(IKiwipulseHost inner)
        {
            var proxy = (CountingHost)(object)Create<IKiwipulseHost, CountingHost>();
            proxy._inner = inner;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Poll is counted before forwarding. Every call, Poll included, is invoked on the
            // inner host by reflection with the same arguments, and its result is returned.
            if (method!.Name == nameof(IKiwipulseHost.Poll)) Polls++;
            return method.Invoke(_inner, args);
        }
    }
}
