using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.SessionComposer.Pedals;
using Tortarix.UI.SessionComposer.Scene3D;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.SessionComposer.Chrome;

/// <summary>
/// The session while it runs: a status row (track, key, tempo, chord, takes, loop position), the
/// 3D view, the QWERTY keyboard strip, and buttons for the pedal actions, play/pause, discard and
/// keep. The buttons only raise events; the window runs them.
/// </summary>
internal sealed class PlayPanel : DockPanel
{
    private readonly IMessageBus _bus;
    private readonly ProgressBar _loop;
    private readonly TextBlock _status;
    private readonly SessionComposerViewModel _vm;
    private readonly CompositionService _composition;
    private readonly ProjectService _projectService;

    public PlayPanel(SessionComposerViewModel vm, IMessageBus bus, CompositionService composition,
        ProjectService projectService, float vsGhostSemitones)
    {
        _vm = vm;
        _bus = bus;
        _composition = composition;
        _projectService = projectService;
        Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Bg);

        _status = new TextBlock
        {
            FontSize = KiwiStyle.FontSmall,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _loop = new ProgressBar { Minimum = 0, Maximum = 1, Width = 200, VerticalAlignment = VerticalAlignment.Center };
        var top = new DockPanel { Margin = new Thickness(KiwiStyle.PanelPadding, 6) };
        // Docked right before the status is added, so the status, as the last child, fills the
        // rest of the row.
        DockPanel.SetDock(_loop, Dock.Right);
        top.Children.Add(_loop);
        top.Children.Add(_status);
        SetDock(top, Dock.Top);
        Children.Add(top);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = KiwiStyle.ControlSpacing,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(KiwiStyle.PanelPadding),
        };
        buttons.Children.Add(ActionButton("Play / Pause", () => PlayPauseRequested?.Invoke()));
        buttons.Children.Add(ActionButton("⟲ Restart", () => ActionInvoked?.Invoke(RecordingPedalAction.Restart)));
        buttons.Children.Add(ActionButton("● Punch in/out", () => ActionInvoked?.Invoke(RecordingPedalAction.PunchInOut)));
        buttons.Children.Add(ActionButton("↶ Undo take", () => ActionInvoked?.Invoke(RecordingPedalAction.UndoLastTake)));
        buttons.Children.Add(ActionButton("Discard", () => DiscardRequested?.Invoke()));
        var keep = ActionButton("Keep", () => KeepRequested?.Invoke());
        keep.Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        keep.Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.Bg);
        buttons.Children.Add(keep);
        SetDock(buttons, Dock.Bottom);
        Children.Add(buttons);

        // Docked bottom after the buttons, so the keys sit just above them.
        var keys = new QwertyKeyStrip(vm) { Height = 64, Margin = new Thickness(KiwiStyle.PanelPadding, 0) };
        SetDock(keys, Dock.Bottom);
        Children.Add(keys);

        // The loop the recording service plays.
        long loopTicks = SessionRecordingService.LoopTicks(composition.CurrentSection, vm.LoopBars);
        // Added last and undocked, the 3D view fills whatever space the rows around it leave.
        Children.Add(new SynthwaveOpenGlControl(vm, composition, loopTicks, vsGhostSemitones));

        // The row is filled once here, before any property change arrives.
        ShowStatus();
        // The view model outlives the panel (one per session), so the panel listens only while shown.
        AttachedToVisualTree += (_, _) =>
        {
            _vm.PropertyChanged += OnViewModelChanged;
            // Subscribed on every attach and removed on every detach, so showing the panel again
            // never doubles the handlers.
            _bus.Subscribe<GhostNotesChangedMessage>(OnGhostNotesChanged);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _vm.PropertyChanged -= OnViewModelChanged;
            _bus.Unsubscribe<GhostNotesChangedMessage>(OnGhostNotesChanged);
        };
    }

    public event Action? KeepRequested;
    public event Action? DiscardRequested;
    public event Action<RecordingPedalAction>? ActionInvoked;
    public event Action? PlayPauseRequested;

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => ShowStatus();

    /// <summary>
    /// Ghost notes from the bus are copied onto the view model.
    /// </summary>
    private void OnGhostNotesChanged(GhostNotesChangedMessage msg) => _vm.GhostNotes = msg.GhostNotes;

    private void ShowStatus()
    {
        var track = _composition.CurrentTrack?.Name ?? "";
        // With no chord name, the chord and its separator are left out.
        var chord = _vm.CurrentChordName.Length > 0 ? $"  ·  {_vm.CurrentChordName}" : "";
        var state = _vm.IsPlaying ? "" : "  ·  paused";
        // Example: "Song / Bass  ·  C minor  ·  120 BPM  ·  Am  ·  takes: 2  ·  paused". The tempo
        // is rounded to a whole number.
        _status.Text = $"{_projectService.Project.Name} / {track}  ·  {_vm.KeyName}  ·  {_vm.Bpm:0} BPM{chord}  ·  " +
            $"takes: {_vm.TakeCount}{state}";
        // LoopProgress is expected in 0–1, the bar's range.
        _loop.Value = _vm.LoopProgress;
    }

    private static Button ActionButton(string text, Action click)
    {
        // Not focusable: Space and Enter stay with the QWERTY keys and pedals.
        var button = new Button { Content = text, Focusable = false, Padding = new Thickness(14, 6), FontSize = KiwiStyle.FontSmall };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>The 17 QWERTY keys from the current base note, with their letters; held notes lit.</summary>
    private sealed class QwertyKeyStrip(SessionComposerViewModel vm) : KiwiControl<SessionComposerViewModel>(vm)
    {
        /// <summary>
        /// Indexed by pitch class from C: C#, D#, F#, G# and A# are black.
        /// </summary>
        private static readonly bool[] Black = [false, true, false, true, false, false, true, false, true, false, true, false];
        private IBrush _white = Brushes.White, _black = Brushes.Black, _held = Brushes.Green, _whiteLabel = Brushes.Black, _blackLabel = Brushes.Gray;
        private IPen _edge = new Pen(Brushes.Gray);

        protected override void OnThemeChanged()
        {
            _white = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
            _black = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface);
            _held = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
            _whiteLabel = KiwiStyle.MakeBrush(KiwiPalette.Active.Bg);
            _blackLabel = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
            _edge = KiwiStyle.MakePen(KiwiPalette.Active.Border);
        }

        protected override void Draw(DrawingContext dc)
        {
            const int Keys = 17;
            // The 17 keys share the width equally, with a 1-pixel gap on each side.
            double width = Bounds.Width / Keys;
            var held = VM.InProgressNotes.Select(n => n.MidiNote).ToHashSet();
            for (int offset = 0; offset < Keys; offset++)
            {
                int midi = VM.QwertyBaseMidi + offset;
                // midi % 12 indexes the table, so the base note must not be negative.
                bool black = Black[midi % 12];
                // Black keys sit a little higher than white ones.
                var rect = new Rect(offset * width + 1, black ? 0 : 6, width - 2, Bounds.Height - 6);
                // A held note is lit whatever its colour.
                dc.DrawRectangle(held.Contains(midi) ? _held : black ? _black : _white, _edge, rect, 4, 4);
                var label = black ? _blackLabel : _whiteLabel;
                // An offset with no letter draws an empty label.
                var letter = Text(QwertyPianoLayout.LabelForOffset(offset) ?? "", KiwiStyle.FontSmall, label, bold: true);
                dc.DrawText(letter, new Point(rect.Center.X - letter.Width / 2, rect.Bottom - letter.Height - 4));
                if (midi % 12 == 0)
                {
                    // MIDI 60 gives 60 / 12 - 1 = 4, so it is labelled C4.
                    var name = Text($"C{midi / 12 - 1}", KiwiStyle.FontTiny, label);
                    dc.DrawText(name, new Point(rect.Center.X - name.Width / 2, rect.Top + 4));
                }
            }
        }
    }
}
