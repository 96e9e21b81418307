/*
 * Hosts one Session Composer window, which starts on the setup panel and swaps in a play panel
 * when the user starts a session. Starting a session builds the session-scoped services in order:
 * the pedal sources and router, the recording service, the QWERTY input, then the metronome.
 * QWERTY notes and pedal actions are routed into the recording service. StopSession commits or
 * discards the takes, stops recording, disposes those services and returns to the setup panel, and
 * closing the window discards any active session.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Tortarix.Core;
using Tortarix.Sequencer.Midi;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.SessionComposer.Chrome;
using Tortarix.UI.SessionComposer.Pedals;
using Tortarix.UI.Studio.Projects;
using Tortarix.UI.Studio.Shell;
using Tortarix.Audio;
using Tortarix.Audio.Midi;

namespace Tortarix.UI.SessionComposer;

internal sealed class SessionComposerWindow : Window
{
    /// <summary>
    /// The single view model for this window, shared with every panel and session service it
    /// creates.
    /// </summary>
    private readonly SessionComposerViewModel _vm;
    private readonly CompositionService _composition;
    private readonly ProjectService _projectService;
    private readonly MidiInputService _midiInput;
    private readonly IMidiOutput _midiOutput;
    private readonly IMessageBus _bus;
    private readonly AudioService _audio;
    private readonly IInstrumentCapabilities _capabilities;

    private readonly SetupPanel _setupPanel;
    private readonly Panel _contentHost;

    /// <summary>
    /// These fields are set only between OnStartSession and StopSession. A null _sessionRecording
    /// marks that no session is running.
    /// </summary>
    private CompositePedalInputSource? _pedalSource;
    private PedalActionRouter? _pedalRouter;
    private SessionRecordingService? _sessionRecording;
    private QwertyPianoInput? _qwertyPiano;
    private MetronomeService? _metronome;

    public SessionComposerWindow(
        CompositionService composition,
        ProjectService projectService,
        MidiInputService midiInput,
        IMidiOutput midiOutput,
        AudioService audio,
        IMessageBus bus,
        IInstrumentCapabilities capabilities)
    {
        _composition = composition;
        _projectService = projectService;
        _midiInput = midiInput;
        _midiOutput = midiOutput;
        _audio = audio;
        _bus = bus;
        _capabilities = capabilities;

        _vm = new SessionComposerViewModel();
        // The subscription is made before seeding, so a later bus message overwrites the values
        // read here from the composition and project.
        _vm.Receive(_bus);
        _vm.KeyName = _composition.Key.ToString();
        _vm.Bpm = _projectService.Project.Bpm;

        Title = "Session Composer";

        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = KiwiBackgrounds.SkinTile;

        // The window draws its own decorations.
        WindowDecorations = WindowDecorations.None;
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaTitleBarHeightHint = -1;

        _setupPanel = new SetupPanel(_vm, _midiInput);
        _setupPanel.StartRequested += OnStartSession;

        // Holds exactly one child, either the setup panel or the play panel, swapped by
        // OnStartSession and StopSession.
        _contentHost = new Panel();
        _contentHost.Children.Add(_setupPanel);

        // Chrome bar docked to the top — holds the close button, fullscreen
        // and metronome controls.
        var chromeBar = new SessionChromeBar(_vm);
        var outer = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(chromeBar, Dock.Top);
        outer.Children.Add(chromeBar);
        outer.Children.Add(_contentHost);
        Content = outer;

        KeyDown += OnKeyDown;
        // Keeps IsFullscreen matching the real window state, whichever way it changed (F11, Escape
        // or the chrome bar).
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty)
            {
                _vm.IsFullscreen = WindowState == WindowState.FullScreen;
            }
        };

        Opened += OnOpened;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // Size correctly and centered on the actual screen at the time of open.
        var screens = Screens;
        // If no screen can be found, the window keeps its default size and position.
        var screen = screens.ScreenFromWindow(this) ?? screens.Primary;
        if (screen is null) return;

        var workArea = screen.WorkingArea;
        var scale = screen.Scaling;
        var logicalW = workArea.Width / scale;
        var logicalH = workArea.Height / scale;

        // Example: a 2560-pixel-wide work area at scaling 2 is 1280 logical, so Width = min(1200,
        // 1024) = 1024, physW = 2048 and x = X + 256. The window is centred horizontally and spans
        // the full work-area height from the top.
        Width = Math.Min(1200, logicalW * 0.8);
        Height = logicalH;
        var physW = (int)(Width * scale);
        var x = workArea.X + (workArea.Width - physW) / 2;
        var y = workArea.Y;
        Position = new PixelPoint(x, y);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11)
        {
            WindowState = WindowState == WindowState.FullScreen
                ? WindowState.Normal
                : WindowState.FullScreen;
            e.Handled = true;
            return;
        }
        // Escape in fullscreen only leaves fullscreen, so closing the window takes a second press.
        if (e.Key == Key.Escape)
        {
            if (WindowState == WindowState.FullScreen)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                Close();
            }
            e.Handled = true;
        }
    }

    private void OnStartSession()
    {
        _vm.Phase = SessionPhase.Play;

        _pedalSource = new CompositePedalInputSource();
        var midiSource = new MidiPedalInputSource(_midiInput);
        // MIDI and HID pedals are merged into one composite source that a single router reads.
        _pedalSource.Add(midiSource);
        // HID source hosted on this window — Avalonia InputElement for key events.
        var hidSource = new HidPedalInputSource(this);
        _setupPanel.ApplyHidBindings(hidSource);
        hidSource.ApplyDefaultKeyboardBindings();
        _pedalSource.Add(hidSource);
        _pedalRouter = new PedalActionRouter(_pedalSource);
        // The pedal mode is copied once when the session starts.
        _pedalRouter.Mode = _vm.PedalMode;

        _sessionRecording = Tortarix.UI.Studio.Shell.App.Build<SessionRecordingService>(_midiOutput, _vm);
        _sessionRecording.Start(_vm.LoopBars);

        // This snapshot must be taken before ComputeInstrumentCenter runs, because that method
        // reads _vm.GhostNotes.
        _vm.GhostNotes = _composition.GhostNotes.ToList();

        _qwertyPiano = new QwertyPianoInput(this, _vm);
        // QWERTY notes enter the recording service through the same handler as other raw input.
        _qwertyPiano.NoteReceived += _sessionRecording.HandleInputNote;

        _pedalRouter.RecordingAction += OnRecordingPedalAction;
        _pedalRouter.ArticulationAction += OnArticulationPedalAction;

        _metronome = new MetronomeService(_audio.Host, _composition, _vm);
        _metronome.Start();

        // Center the base around the current instrument so generator candidates
        // (which sit close to the ghost) fall inside the QWERTY range.
        var (vsGhostSemitones, qwertyBase) = ComputeInstrumentCenter();
        _vm.QwertyBaseMidi = qwertyBase;

        _contentHost.Children.Clear();
        var playPanel = new PlayPanel(_vm, _bus, _composition, _projectService, vsGhostSemitones);
        playPanel.KeepRequested += () => StopSession(keepTake: true);
        // Discard clears the takes and restarts, so the session keeps running. Keep ends the
        // session through StopSession.
        playPanel.DiscardRequested += () =>
        {
            _sessionRecording?.DiscardAll();
            _sessionRecording?.Restart();
        };
        playPanel.ActionInvoked += OnRecordingPedalAction;
        playPanel.PlayPauseRequested += () => _sessionRecording?.TogglePlayPause();
        _contentHost.Children.Add(playPanel);
    }

    /// <summary>
    /// Center the QWERTY base around the ghost notes' position. The QWERTY base is
    /// placed 8 semitones below the ghost.
    /// </summary>
    private (float vsGhostSemitones, int qwertyBase) ComputeInstrumentCenter()
    {
        // Example: ghost notes 60, 64, 67 and 72 give sorted[2] = 67, the upper median for an even
        // count. vsGhostSemitones = (67 - 66) * 0.6 = 0.6, and qwertyBase = 59, so the ghost falls
        // on offset 8 (key Y) near the middle of the 0..16 layout.
        int ghostMidi;
        if (_vm.GhostNotes.Count > 0)
        {
            var sorted = _vm.GhostNotes.Select(n => n.MidiNote).OrderBy(m => m).ToList();
            ghostMidi = sorted[sorted.Count / 2];
        }
        else
        {
            // No ghost yet — fall back to the instrument range midpoint, then to
            // MIDI 66 if no range is available.
            var track = _composition.CurrentTrack;
            var r = track is null ? null : Tortarix.UI.Instruments.Shared.InstrumentRangeService
                .ComputePlayableRange(_capabilities, track.InstrumentId, track.Octave);
            // With a range of 48..84, integer division gives a midpoint of 66.
            ghostMidi = r is not null ? (r.Low + r.High) / 2 : 66;
        }

        const int ReferenceMidiBaseline = 66;
        var vsGhostSemitones = (ghostMidi - (float)ReferenceMidiBaseline) * 0.6f;

        // The upper bound of 110 keeps the highest key, base + 16, at 126 or below, inside the
        // MIDI range.
        var qwertyBase = Math.Clamp(ghostMidi - 8, 0, 110);
        return (vsGhostSemitones, qwertyBase);
    }

    private void OnRecordingPedalAction(RecordingPedalAction action)
    {
        // This handler is also wired to the play panel, so it checks for a running session before
        // acting. Actions with no case here are ignored.
        if (_sessionRecording is null) return;
        switch (action)
        {
            case RecordingPedalAction.Restart:
                _sessionRecording.Restart();
                break;
            case RecordingPedalAction.PunchInOut:
                _sessionRecording.TogglePunchInOut();
                break;
            case RecordingPedalAction.UndoLastTake:
                _sessionRecording.UndoLastTake();
                break;
        }
    }

    private void OnArticulationPedalAction(byte cc, byte value)
    {
        var track = _composition.CurrentTrack;
        // The CC is sent only when a current track with an instrument exists.
        if (track?.InstrumentId is not null)
        {
            _midiOutput.SendCC(track.NativeTrackId, track.InstrumentId, cc, value);
        }
    }

    internal void StopSession(bool keepTake)
    {
        // Calling this again once a session has stopped does nothing.
        if (_sessionRecording is null) return;

        if (keepTake)
        {
            // Takes are committed or discarded before Stop is called.
            _sessionRecording.CommitAll();
        }
        else
        {
            _sessionRecording.DiscardAll();
        }

        _sessionRecording.Stop();
        _sessionRecording = null;

        // The router is disposed before the pedal source it reads from.
        _pedalRouter?.Dispose();
        _pedalRouter = null;
        _pedalSource?.Dispose();
        _pedalSource = null;
        _qwertyPiano?.Dispose();
        _qwertyPiano = null;
        _metronome?.Dispose();
        _metronome = null;

        _vm.Phase = SessionPhase.Setup;
        _contentHost.Children.Clear();
        // The same setup panel instance is reused, keeping its state for the next session.
        _contentHost.Children.Add(_setupPanel);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_sessionRecording is not null)
        {
            // Closing the window during a session discards its takes.
            StopSession(keepTake: false);
        }
        base.OnClosed(e);
    }
}
