/*
 * Builds the voice track's controls (record, import, mode, strength, re-render, a progress glow
 * and a status line) above a waveform view and a stack panel, all bound to the voice pattern
 * currently open in the composition. Refresh reads that pattern and the sequencer tempo and syncs
 * every control to it. Button clicks, combo changes, stack edits and bus messages all end in
 * RunAsync, which chains each job after the previous one on the thread pool, shows progress while
 * any job runs, and rewrites the status afterwards. Until Connect or Refresh runs, no pattern is
 * cached and every action returns at once.
 */
namespace Tortarix.UI.Instruments.Voice;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Tortarix.Audio.Voice;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.UI.Core;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;

/// <summary>
/// The voice track's control panel: import a sung take, or record one.
/// </summary>
public sealed class VoiceTakePanel : StackPanel
{
    /// <summary>
    /// Delay in milliseconds before an automatic re-render. A burst of content messages 100 ms
    /// apart renders once, 600 ms after the last one, because each message cancels the pending
    /// wait.
    /// </summary>
    const int AutoRenderDebounceMs = 600;

    readonly VoiceTrackService _voice;
    readonly IAudioCapture _capture;
    readonly CompositionService _composition;
    readonly PlaybackSequencer _sequencer;

    readonly Button _record, _rerender;
    readonly VoiceStackPanel _stack;
    readonly VoiceWaveformView _waveform;
    readonly TextBlock _status;
    readonly KiwiComboBox _mode;
    readonly KiwiComboBox _strength;
    readonly ProgressBar _progress;
    readonly Border _progressHost;

    /// <summary>
    /// Cached by Refresh. It is null when the composition's current data is not a VoicePattern, and
    /// every action then returns early.
    /// </summary>
    VoicePattern _pattern;
    /// <summary>
    /// Raised while Refresh sets the combo indexes, so the resulting SelectionChanged events do not
    /// write back into the pattern or start a re-render.
    /// </summary>
    bool _syncingMode;
    /// <summary>
    /// Source for the one pending debounced render. It is replaced on every schedule.
    /// </summary>
    CancellationTokenSource _autoRender;
    double _bpm = 120;
    /// <summary>
    /// Tail of the job chain. Each RunAsync continues from this task and then becomes the new tail.
    /// </summary>
    Task _work = Task.CompletedTask;
    /// <summary>
    /// Number of RunAsync jobs in flight. The progress glow stays up until it drops back to zero.
    /// </summary>
    int _busy;

    public VoiceTakePanel(
        VoiceTrackService voice,
        IAudioCapture capture,
        CompositionService composition,
        PlaybackSequencer sequencer)
    {
        _voice = voice;
        _capture = capture;
        _composition = composition;
        _sequencer = sequencer;

        Orientation = Orientation.Vertical;
        Spacing = 8;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var import = new Button
        {
            Content = "Import take…",
            Padding = new Avalonia.Thickness(12, 6),
            FontSize = 13,
            Background = Brush.Parse(KiwiPalette.Surface),
            Foreground = Brush.Parse(KiwiPalette.Text),
            CornerRadius = new Avalonia.CornerRadius(8),
            [ToolTip.TipProperty] = "Load a sung take and transcribe it into the piano roll",
        };
        import.Click += async (_, _) => await ImportAsync();

        _record = new Button
        {
            Content = "Record",
            Padding = new Avalonia.Thickness(12, 6),
            FontSize = 13,
            Background = Brush.Parse(KiwiPalette.Surface),
            Foreground = Brush.Parse(KiwiPalette.Text),
            CornerRadius = new Avalonia.CornerRadius(8),
            [ToolTip.TipProperty] = "Sing a take straight into this track",
        };
        _record.Click += async (_, _) => await ToggleRecordAsync();

        _rerender = new Button
        {
            Content = "Re-render",
            Padding = new Avalonia.Thickness(12, 6),
            FontSize = 13,
            Background = Brush.Parse(KiwiPalette.Surface),
            Foreground = Brush.Parse(KiwiPalette.Text),
            CornerRadius = new Avalonia.CornerRadius(8),
            IsEnabled = false,
            [ToolTip.TipProperty] = "Re-tune the take to the notes now in the piano roll",
        };
        _rerender.Click += async (_, _) => await RerenderAsync();

        _mode = new KiwiComboBox
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            [ToolTip.TipProperty] = "What the voice is tuned towards",
        };
        // Refresh selects index 1 for Score and 0 for anything else, so these two items must stay
        // in this order.
        _mode.Items.Add(ModeItem("Tune to key", VoiceTargetMode.Auto, "Snaps to the nearest note in the key, keeping your phrasing. Can't fix a wrong note."));
        _mode.Items.Add(ModeItem("Follow the piano roll", VoiceTargetMode.Score, "The voice conforms to the notes you draw. This is how a wrong note gets fixed."));
        _mode.SelectionChanged += (_, _) => ApplyMode();

        _strength = new KiwiComboBox
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            [ToolTip.TipProperty] = "How hard the voice is pulled into tune",
        };
        // Refresh selects by casting the pattern's strength to an int index, so these items must
        // follow the enum's numeric order.
        _strength.Items.Add(StrengthItem("Natural", VoiceTuningStrength.Natural, "Nudged into tune, still obviously sung. Keeps all your vibrato."));
        _strength.Items.Add(StrengthItem("Tight", VoiceTuningStrength.Tight, "Clearly in tune and still human. The usual choice."));
        _strength.Items.Add(StrengthItem("Hard", VoiceTuningStrength.Hard, "The unmistakably tuned sound — snaps to the note with no glide."));
        _strength.SelectionChanged += (_, _) => ApplyStrength();

        _status = new TextBlock
        {
            FontSize = 13,
            Foreground = Brush.Parse(KiwiPalette.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center,
        };

        _progress = new ProgressBar
        {
            IsIndeterminate = true,
            Width = 96,
            Height = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.AccentBright),
            Background = KiwiStyle.MakeBrush(KiwiPalette.Input),
            CornerRadius = new Avalonia.CornerRadius(2),
        };
        // Hidden until a job starts. RunAsync and its finally block toggle this host rather than
        // the bar.
        _progressHost = new Border
        {
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new Avalonia.CornerRadius(2),
            BoxShadow = BoxShadows.Parse("0 0 8 0 " + KiwiPalette.AccentBright + "66"),
            Child = _progress,
        };

        buttons.Children.Add(_record);
        buttons.Children.Add(import);
        buttons.Children.Add(_mode);
        buttons.Children.Add(_strength);
        buttons.Children.Add(_rerender);
        buttons.Children.Add(_progressHost);
        buttons.Children.Add(_status);

        _stack = new VoiceStackPanel();
        _stack.StackChanged += OnStackChanged;

        _waveform = new VoiceWaveformView();

        Children.Add(buttons);
        Children.Add(_waveform);
        Children.Add(_stack);
    }

    /// <summary>
    /// Changing the stack makes the rendered take stale, so it is rebuilt.
    /// </summary>
    void OnStackChanged()
    {
        // Without a take there is no audio to rebuild.
        if (_pattern?.Take is null)
            return;

        _ = RerenderAsync();
    }

    /// <summary>
    /// Subscribes to the changes that should keep the panel and the take's tuning current.
    /// </summary>
    public void Connect(IMessageBus bus)
    {
        // A track or section change can switch which pattern is current, so the panel is rebound
        // instead of re-rendered.
        bus.Subscribe<TrackChangedMessage>(_ => Refresh());
        bus.Subscribe<SectionChangedMessage>(_ => Refresh());
        bus.Subscribe<TrackContentChangedMessage>(_ => ScheduleAutoRender());
        // Binds the current pattern now rather than waiting for the first message.
        Refresh();
    }

    /// <summary>
    /// Defers the re-render, restarting the clock on every change. One gesture fires
    /// many messages and ends with one; only that end is worth rendering.
    /// </summary>
    void ScheduleAutoRender()
    {
        var pattern = _pattern;
        if (pattern?.Take is null)
            return;

        // Only Score mode tunes to the drawn notes, so a piano roll edit changes nothing in Auto
        // mode.
        if (pattern.Params.TargetMode != VoiceTargetMode.Score)
            return;

        // Cancelling the earlier source makes its pending delay throw, and that attempt returns
        // without rendering.
        _autoRender?.Cancel();
        _autoRender = new CancellationTokenSource();

        _ = RunAutoRenderAsync(_autoRender.Token);
    }

    async Task RunAutoRenderAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(AutoRenderDebounceMs, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Goes through RunAsync with rebindGrid off, so a render started by an edit does not
        // announce replaced pattern content. _bpm is read when the job runs, not when it was
        // scheduled.
        await RunAsync("Re-rendering…", pattern => _voice.Rerender(pattern, _bpm), rebindGrid: false);
    }

    public void Refresh()
    {
        _pattern = _composition.CurrentData as VoicePattern;
        // This tempo is used by every later import and render until the next Refresh.
        _bpm = _sequencer.Bpm;

        _syncingMode = true;

        // A Score pattern selects "Follow the piano roll". An Auto pattern or no pattern selects
        // "Tune to key".
        _mode.SelectedIndex = _pattern is not null && _pattern.Params.TargetMode == VoiceTargetMode.Score ? 1 : 0;

        // With no pattern the combo shows Tight, though the combo stays hidden until a take
        // exists.
        _strength.SelectedIndex = _pattern is null ? (int)VoiceTuningStrength.Tight : (int)_pattern.Params.Strength;

        _syncingMode = false;

        _stack.Bind(_pattern);

        // Passes null when there is no take.
        _waveform.Show(_pattern?.Take?.FilePath);
        UpdateStatus();
    }

    void ApplyMode()
    {
        if (_syncingMode || _pattern is not { } pattern)
            return;

        // The item's Tag carries the mode value built by ModeItem.
        if (_mode.SelectedItem is not ComboBoxItem { Tag: VoiceModeChoice choice })
            return;

        // Reselecting the current mode does nothing, so it starts no render.
        if (pattern.Params.TargetMode == choice.Mode)
            return;

        // Stored even without a take, so a later import or recording starts in the chosen mode.
        pattern.Params.TargetMode = choice.Mode;

        if (pattern.Take is null)
            return;

        _ = RerenderAsync();
    }

    void ApplyStrength()
    {
        if (_syncingMode || _pattern is not { } pattern)
            return;

        if (_strength.SelectedItem is not ComboBoxItem { Tag: VoiceStrengthChoice choice })
            return;

        if (pattern.Params.Strength == choice.Strength)
            return;

        pattern.Params.SetStrength(choice.Strength);

        // With no take the new strength is kept for the next import or recording.
        if (pattern.Take is null)
            return;

        _ = RerenderAsync();
    }

    static ComboBoxItem ModeItem(string title, VoiceTargetMode mode, string description)
    {
        return new()
        {
            Content = title,
            Tag = new VoiceModeChoice(mode, description),
        };
    }

    static ComboBoxItem StrengthItem(string title, VoiceTuningStrength strength, string description)
    {
        return new()
        {
            Content = title,
            Tag = new VoiceStrengthChoice(strength, description),
        };
    }

    /// <summary>
    /// Tag object for a mode item. ApplyMode reads Mode back through pattern matching on the item's
    /// Tag.
    /// </summary>
    sealed class VoiceModeChoice
    {
        public VoiceTargetMode Mode { get; }
        public string Description { get; }

        public VoiceModeChoice(VoiceTargetMode mode, string description)
        {
            Mode = mode;
            Description = description;
        }
    }

    /// <summary>
    /// Tag object for a strength item, read back by ApplyStrength in the same way.
    /// </summary>
    sealed class VoiceStrengthChoice
    {
        public VoiceTuningStrength Strength { get; }
        public string Description { get; }

        public VoiceStrengthChoice(VoiceTuningStrength strength, string description)
        {
            Strength = strength;
            Description = description;
        }
    }

    async Task ImportAsync()
    {
        if (_pattern is null)
            return;

        // There is no top level while the panel is not attached to a window, and then no picker
        // can open.
        var top = TopLevel.GetTopLevel(this);
        if (top is null)
            return;

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select a sung take",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("WAV audio") { Patterns = ["*.wav"] },
            ],
        });

        // A cancelled picker returns an empty list.
        if (files.Count == 0)
            return;

        await RunAsync("Transcribing…", pattern =>
        {
            // AllowMultiple is off, so only the first entry can exist.
            _voice.ImportTake(pattern, files[0].Path.LocalPath, _bpm);
        });
    }

    async Task ToggleRecordAsync()
    {
        if (_pattern is null)
            return;

        // The same button starts and stops recording. The capture's own state decides which
        // happens.
        if (_capture.IsCapturing)
        {
            // Visuals reset before the take is checked, so the button reads "Record" again even
            // when nothing came back.
            var take = _capture.Stop();
            SetRecordingVisuals(false);

            if (take is null)
            {
                _status.Text = "Nothing was recorded — check the input device";
                _status.Foreground = Brush.Parse(KiwiPalette.Poor);
                return;
            }

            // A gappy take still gets tuned and shown, but it must not pass as one
            // that was heard clean.
            if (take.HasGap)
                Logger.Warn("[voice] the recording dropped audio — the take is incomplete");

            // A successful run ends in UpdateStatus, which resets the status text. That is why the
            // gap notice is written only after this await.
            await RunAsync("Transcribing…", pattern => _voice.ImportRecording(pattern, take, _bpm));

            if (take.HasGap)
            {
                _status.Text = "Recorded, but audio was dropped — the take has a gap";
                _status.Foreground = Brush.Parse(KiwiPalette.Poor);
            }

            return;
        }

        // Input must be enabled before Start. On failure the button stays in its Record state.
        if (!_capture.TryEnableInput())
        {
            _status.Text = "No recording input on this audio device";
            _status.Foreground = Brush.Parse(KiwiPalette.Poor);
            return;
        }

        _capture.Start();
        SetRecordingVisuals(true);
    }

    void SetRecordingVisuals(bool recording)
    {
        // Only the recording branch writes the status. On stop, the caller sets it.
        _record.Content = recording ? "Stop" : "Record";
        _record.Background = Brush.Parse(recording ? KiwiPalette.Poor : KiwiPalette.Surface);

        if (recording)
        {
            _status.Text = "Recording…";
            _status.Foreground = Brush.Parse(KiwiPalette.Poor);
        }
    }

    async Task RerenderAsync()
    {
        await RunAsync("Re-rendering…", pattern => _voice.Rerender(pattern, _bpm));
    }

    /// <summary>
    /// <paramref name="rebindGrid"/> is off only on the auto path.
    /// See <see cref="CompositionService.NotifyPatternContentReplaced"/>.
    /// </summary>
    async Task RunAsync(string busyText, Action<VoicePattern> work, bool rebindGrid = true)
    {
        // The pattern is captured here, so the job works on it even if Refresh switches to another
        // pattern before the job runs.
        if (_pattern is not { } pattern)
            return;

        _status.Text = busyText;
        _busy++;
        _progressHost.IsVisible = true;
        // Re-render stays disabled until UpdateStatus or the failure path re-enables it.
        _rerender.IsEnabled = false;

        try
        {
            // The work runs off the UI thread; the code after the await touches controls and
            // depends on coming back to it.
            // Each job waits for the previous one, so two never touch pattern data at once.
            var run = _work.ContinueWith(_ => work(pattern), TaskScheduler.Default);
            _work = run;
            await run;
        }
        catch (Exception ex)
        {
            Logger.Error($"Voice track operation failed: {ex}");
            // With two jobs in flight and this one failing, _busy is still 2 here, so the glow
            // stays visible. The finally block then lowers the count to 1.
            _progressHost.IsVisible = _busy > 1;
            _status.Text = "Failed: " + ex.Message;
            _status.Foreground = Brush.Parse(KiwiPalette.Poor);
            // Re-render is offered again only when the pattern still has a take.
            _rerender.IsEnabled = _pattern?.Take is not null;
            return;
        }
        finally
        {
            // This runs after the catch's return as well, so every increment above is matched.
            if (--_busy == 0)
                _progressHost.IsVisible = false;
        }

        if (rebindGrid)
            _composition.NotifyPatternContentReplaced();

        // Runs only on success. It resets the colour and text that the busy state left behind.
        UpdateStatus();
    }

    void UpdateStatus()
    {
        _status.Foreground = Brush.Parse(KiwiPalette.TextSecondary);

        var take = _pattern?.Take;
        var hasTake = take is not null;

        // Tuning controls, waveform and stack appear only once a take exists.
        _mode.IsVisible = hasTake;
        _strength.IsVisible = hasTake;
        _rerender.IsVisible = hasTake;
        _waveform.IsVisible = hasTake;
        _stack.IsVisible = hasTake;

        if (_pattern is null || take is null)
        {
            // When the current data is not a voice pattern the status is blanked, not prompted.
            _status.Text = _pattern is null ? "" : "Sing or import a take to begin";
            _rerender.IsEnabled = false;
            return;
        }

        _rerender.IsEnabled = true;

        // Counts the melody's events, which the import, record and render jobs fill through the
        // voice service.
        var notes = _pattern.Melody.Events.Count;
        var file = Path.GetFileName(take.FilePath);

        // Without the engine the take still plays but untuned, and the status says so after the
        // file name and note count, e.g. "take.wav · 12 notes · engine unavailable, playing
        // untuned".
        _status.Text = _voice.IsEngineAvailable
            ? $"{file} · {notes} notes"
            : $"{file} · {notes} notes · engine unavailable, playing untuned";
    }
}
