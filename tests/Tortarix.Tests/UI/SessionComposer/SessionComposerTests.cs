using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Tortarix.Audio.Midi;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.Tests.Audio;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.SessionComposer;
using Tortarix.UI.SessionComposer.Pedals;
using Xunit;

namespace Tortarix.Tests.UI.SessionComposer;

/// <summary>A live loop session on a one-track studio, played on the QWERTY keys of a shown window.</summary>
[Collection("Native host")]
public class SessionComposerTests
{
    private sealed class Session : IDisposable
    {
        public TestStudio Studio { get; } = new(("Keys", TrackType.Melodic));
        public SessionComposerViewModel Vm { get; } = new() { Bpm = 120 };
        public Window Window { get; } = new();
        public SessionRecordingService Recording { get; }

        public Session()
        {
            Recording = new SessionRecordingService(Studio.Composition, Studio.Transport, new MidiInputService(Studio.Audio.Host),
                Studio.Audio.MidiOutput, Studio.Bus, new HarmonicChordStripService(Studio.Bus, Studio.Projects), Vm);
            // A one-bar loop.
            Recording.Start(loopBars: 1);
            // Keys on the window reach the recording as input notes.
            new QwertyPianoInput(Window, Vm).NoteReceived += Recording.HandleInputNote;
            // The window is shown so it receives key events.
            Window.Show();
        }

        public void Play(PhysicalKey key)
        {
            // Press then release, so each key ends its note.
            Window.KeyPressQwerty(key, RawInputModifiers.None);
            Window.KeyReleaseQwerty(key, RawInputModifiers.None);
        }

        public int[] Kept()
        {
            // Commits every take into the current pattern, which empties the take list.
            Recording.CommitAll();
            return ((Pattern)Studio.Composition.CurrentData!).Events.Select(n => n.MidiNote).ToArray();
        }

        public void Dispose()
        {
            Recording.Stop();
            Window.Close();
            Studio.Dispose();
        }
    }

    /// <summary>Runs the UI thread's loop (timers included) for a while.</summary>
    private static void Wait(int milliseconds) =>
        Dispatcher.UIThread.MainLoop(new CancellationTokenSource(milliseconds).Token);

    [Fact]
    public Task QwertyNotes_AreRecordedIntoATake_ThatKeepWritesIntoTheTrack() => UiSession.Run(() =>
    {
        using var s = new Session();
        // A plays 60 and D plays 64.
        s.Play(PhysicalKey.A);
        s.Play(PhysicalKey.D);

        Assert.True(s.Vm.IsPlaying);
        Assert.Equal(1, s.Vm.TakeCount);
        Assert.Equal([60, 64], s.Vm.PlayedNotes.Select(n => n.MidiNote));
        Assert.Equal([60, 64], s.Kept());
        Assert.Equal(0, s.Vm.TakeCount);
    });

    [Fact]
    public Task PedalKey_PunchesIn() => UiSession.Run(() =>
    {
        using var s = new Session();
        var modes = new List<RecordingMode>();
        s.Studio.Bus.Subscribe<RecordingModeChangedMessage>(m => modes.Add(m.Mode));
        var pedal = new HidPedalInputSource(s.Window);
        pedal.ApplyDefaultKeyboardBindings();
        using var router = new PedalActionRouter(pedal) { Mode = PedalMode.Recording };
        router.RecordingAction += action => { if (action == RecordingPedalAction.PunchInOut) s.Recording.TogglePunchInOut(); };

        // The first toggle punches out, publishing Idle.
        s.Recording.TogglePunchInOut();
        s.Play(PhysicalKey.A); // punched out: heard, not recorded
        // PageDown is a default pedal binding. It routes to punch in/out and publishes Overdub.
        s.Window.KeyPress(Key.PageDown, RawInputModifiers.None, PhysicalKey.PageDown, null);
        s.Window.KeyRelease(Key.PageDown, RawInputModifiers.None, PhysicalKey.PageDown, null);
        s.Play(PhysicalKey.S);

        Assert.Equal([RecordingMode.Idle, RecordingMode.Overdub], modes);
        Assert.Equal([62], s.Kept());
    });

    [Fact]
    public Task UndoLastTake_DropsOnlyTheLastTake() => UiSession.Run(() =>
    {
        using var s = new Session();
        s.Play(PhysicalKey.A);
        // Punching out closes the first take, and punching in opens a second.
        s.Recording.TogglePunchInOut(); // the take ends
        s.Recording.TogglePunchInOut();
        s.Play(PhysicalKey.G);
        Assert.Equal(2, s.Vm.TakeCount);

        s.Recording.UndoLastTake();

        Assert.Equal(1, s.Vm.TakeCount);
        Assert.Equal([60], s.Kept());
    });

    [Fact]
    public Task Metronome_ClicksEachBeatThroughTheHost_BellOnTheDownbeat() => UiSession.Run(() =>
    {
        using var s = new Session();
        // A host that records the calls made to it.
        var (host, record) = RecordingHost.Create();
        using var metronome = new MetronomeService(host, s.Studio.Composition, s.Vm);
        metronome.Start();
        // At 120 BPM a beat is 500 ms, so 700 ms covers beats 0 and 1.
        Wait(700); // 120 BPM: beats 0 and 1

        var notes = record.Of("NoteOn").Select(a => (int)a[1]!).ToList();
        // The downbeat plays 34 and the next beat 33.
        Assert.Equal([34, 33], notes.Take(2));
        s.Vm.IsMetronomeEnabled = false;
        Wait(600);
        // No click follows in the next 600 ms, although beat 2 would fall at 1000 ms.
        Assert.Equal(notes.Count, record.Of("NoteOn").Count);
    });
}
