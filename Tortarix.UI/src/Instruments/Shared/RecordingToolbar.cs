using Avalonia.Controls;
using Avalonia.Layout;
using Tortarix.Audio.Midi;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Playback.Engine;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The MIDI recording controls on the transport bar: REC (the take plays the section from its
/// start, overdubbing or replacing), count-in and input quantise. REC follows the recording
/// service's mode, so it clears when recording stops elsewhere.
/// </summary>
internal sealed class RecordingToolbar : StackPanel
{
    private static readonly (string Label, long Ticks)[] QuantizeSteps =
        [("Q off", 0), ("Q 1/16", SequencerClock.SixteenthNote), ("Q 1/8", SequencerClock.EighthNote), ("Q 1/4", SequencerClock.QuarterNote)];

    private readonly RecordingService _recording;
    private readonly KiwiIconToggle _rec;
    private readonly KiwiComboBox _mode;

    public RecordingToolbar(RecordingService recording, MidiInputService midiInput, IMessageBus bus)
    {
        _recording = recording;
        Orientation = Orientation.Horizontal;
        Spacing = 4;
        VerticalAlignment = VerticalAlignment.Center;
        IsVisible = false;

        _rec = new KiwiIconToggle { Icon = "● REC", IsEnabled = midiInput.GetAvailableDevices().Count > 0 };
        ToolTip.SetTip(_rec, "Record MIDI input into this track from the section's start");
        _rec.Toggled += on =>
        {
            if (on) _ = _recording.StartRecordingAsync(_mode!.SelectedIndex == 1 ? RecordingMode.Replace : RecordingMode.Overdub);
            else _recording.StopRecording();
        };

        _mode = new KiwiComboBox { Items = { "Overdub", "Replace" }, SelectedIndex = 0, FontSize = 13 };
        ToolTip.SetTip(_mode, "Overdub keeps the notes already there; Replace clears what you record over");

        var countIn = new KiwiIconToggle { Icon = "1-2-3-4", IsChecked = recording.CountIn };
        ToolTip.SetTip(countIn, "Count in one bar before recording");
        countIn.Toggled += on => _recording.CountIn = on;


        var quantize = new KiwiComboBox { FontSize = 13, SelectedIndex = -1 };
        foreach (var (label, _) in QuantizeSteps) quantize.Items.Add(label);
        quantize.SelectedIndex = 0;
        ToolTip.SetTip(quantize, "Quantise recorded notes");
        quantize.SelectionChanged += (_, _) =>
            _recording.QuantizeTicks = QuantizeSteps[Math.Max(0, quantize.SelectedIndex)].Ticks;

        Children.Add(_rec);
        Children.Add(_mode);
        Children.Add(countIn);
        Children.Add(quantize);

        bus.Subscribe<RecordingModeChangedMessage>(msg =>
        {
            _rec.SuppressEvents = true;
            _rec.IsChecked = msg.Mode is RecordingMode.Overdub or RecordingMode.Replace;
            _rec.SuppressEvents = false;
        });
    }

    /// <summary>The editor the host shows; the take does not start from its cursor but from the section's start.</summary>
    public IPatternEditor? ActiveEditor { get; set; }
}
