using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Audio.Midi;
using Tortarix.Generative;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.SessionComposer.Pedals;

namespace Tortarix.UI.SessionComposer.Chrome;

/// <summary>
/// The choices made before a session: loop length, suggestion generator, ghost track volume,
/// metronome, pedal job and pedal key, and the MIDI keyboard. Each choice is written to the view
/// model at once; Start raises <see cref="StartRequested"/>.
/// </summary>
internal sealed class SetupPanel : Border
{
    /// <summary>
    /// Same order as the loop labels. 0 is the value for the "Section" item.
    /// </summary>
    private static readonly int[] LoopChoices = [1, 2, 4, 0];

    private readonly MidiInputService _midiInput;
    private readonly Button _pedalKeyButton;
    private readonly SessionComposerViewModel _vm;
    private bool _learning;
    private Key? _pedalKey;

    public SetupPanel(SessionComposerViewModel vm, MidiInputService midiInput)
    {
        _vm = vm;
        _midiInput = midiInput;
        Padding = new Thickness(32);
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;

        var loop = new KiwiToggleGroup();
        loop.SetItems("1 bar", "2 bars", "4 bars", "Section");
        // A LoopBars value not in the list shows the first item without changing the view model.
        loop.SelectedIndex = Math.Max(0, Array.IndexOf(LoopChoices, vm.LoopBars));
        loop.SelectionChanged = i => _vm.LoopBars = LoopChoices[i];

        var generator = new KiwiComboBox { ItemsSource = Enum.GetValues<MelodyApproach>(), SelectedItem = vm.GeneratorType, MinWidth = 180 };
        generator.SelectionChanged += (_, _) => { if (generator.SelectedItem is MelodyApproach a) _vm.GeneratorType = a; };
        var suggestions = Toggle("Show suggestions", vm.SuggestionEnabled, on => _vm.SuggestionEnabled = on);

        var ghostVolume = new KiwiSlider(0, 1) { Value = vm.GhostTrackVolume, Width = 220 };
        ghostVolume.ValueChanged = v => _vm.GhostTrackVolume = (float)v;

        var metronome = Toggle("Metronome", vm.IsMetronomeEnabled, on => _vm.IsMetronomeEnabled = on);

        var pedalMode = new KiwiToggleGroup();
        pedalMode.SetItems("Recording", "Sustain");
        // The item order must match the PedalMode values: Recording is 0 and Sustain is 1.
        pedalMode.SelectedIndex = (int)vm.PedalMode;
        pedalMode.SelectionChanged = i => _vm.PedalMode = (PedalMode)i;
        _pedalKeyButton = new Button { Focusable = false };
        _pedalKeyButton.Click += (_, _) =>
        {
            // Keys go to the focused control or, with none, to the window: listen there.
            if (_learning || TopLevel.GetTopLevel(this) is not { } top) return;
            _learning = true;
            // Tunnel routing lets the top level see the key before the focused control handles it.
            top.AddHandler(KeyDownEvent, OnLearnKey, RoutingStrategies.Tunnel);
            ShowPedalKey();
        };
        ShowPedalKey();

        var devices = midiInput.GetAvailableDevices();
        // "None" takes index 0, so device n is at index n + 1, and Open gets SelectedIndex - 1.
        var midi = new KiwiComboBox { ItemsSource = devices.Prepend("None (QWERTY keys only)").ToList(), SelectedIndex = 0, MinWidth = 220 };
        midi.SelectionChanged += (_, _) =>
        {
            if (midi.SelectedIndex > 0) _midiInput.Open(midi.SelectedIndex - 1);
            else _midiInput.Close();
        };

        var start = new Button
        {
            Content = "Start session",
            FontSize = KiwiStyle.FontMedium,
            Padding = new Thickness(24, 8),
            Margin = new Thickness(0, KiwiStyle.SectionSpacing, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent),
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.Bg),
            Focusable = false,
        };
        start.Click += (_, _) =>
        {
            // The session plays on the same window: a key pressed there must not become the pedal.
            if (_learning) TopLevel.GetTopLevel(this)?.RemoveHandler(KeyDownEvent, OnLearnKey);
            // Start always ends learning, whether or not a key was learned.
            _learning = false;
            ShowPedalKey();
            StartRequested?.Invoke();
        };

        var body = new StackPanel { Spacing = KiwiStyle.SectionSpacing, MinWidth = 420 };
        body.Children.Add(Row("Loop", loop));
        body.Children.Add(Row("Suggestions", generator, suggestions));
        body.Children.Add(Row("Ghost track volume", ghostVolume));
        body.Children.Add(Row("Metronome", metronome));
        body.Children.Add(Row("Pedal", pedalMode, _pedalKeyButton));
        body.Children.Add(Row("MIDI keyboard", midi));
        body.Children.Add(start);
        Child = new KiwiTitledCard("Session setup", body);
    }

    public event Action? StartRequested;

    /// <summary>Gives the HID source the pedal key learned here, as footswitch 1.</summary>
    public void ApplyHidBindings(HidPedalInputSource source)
    {
        // With no learned key, the source's bindings are left as they are.
        if (_pedalKey is { } key) source.Bind(key, 1);
    }

    /// <summary>The next key pressed becomes the pedal key (Escape cancels); QWERTY piano keys are passed over.</summary>
    private void OnLearnKey(object? sender, KeyEventArgs e)
    {
        // Piano keys pass through unhandled, and learning goes on.
        if (QwertyPianoLayout.KeyToOffset.ContainsKey(e.Key)) return;
        ((Interactive)sender!).RemoveHandler(KeyDownEvent, OnLearnKey);
        _learning = false;
        if (e.Key != Key.Escape) _pedalKey = e.Key;
        ShowPedalKey();
        // Handled keeps the learned key from also reaching the piano or other handlers.
        e.Handled = true;
    }

    private void ShowPedalKey() =>
        _pedalKeyButton.Content = _learning ? "Press the pedal…" : $"Pedal key: {_pedalKey?.ToString() ?? "PageDown"}";

    private static KiwiIconToggle Toggle(string label, bool on, Action<bool> changed)
    {
        var toggle = new KiwiIconToggle { Icon = label, IsChecked = on };
        toggle.Toggled += changed;
        return toggle;
    }

    private static Control Row(string label, params Control[] controls)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = KiwiStyle.ControlSpacing };
        // The fixed 150-pixel label column lines the controls up across rows.
        row.Children.Add(new TextBlock
        {
            Text = label,
            Width = 150,
            FontSize = KiwiStyle.FontSmall,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center,
        });
        foreach (var control in controls)
        {
            control.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(control);
        }
        return row;
    }
}
