using Avalonia.Threading;
using Tortarix.Audio.Midi;

namespace Tortarix.UI.SessionComposer.Pedals;

/// <summary>
/// The footswitch of the open MIDI input device, as footswitch 1. Controller changes arrive on the
/// MIDI thread and are raised on the UI thread.
/// </summary>
internal sealed class MidiPedalInputSource : IPedalInputSource
{
    /// <summary>
    /// The sustain controller: a keyboard's pedal jack sends it (MIDI's on/off convention: 64 and
    /// up is down). Chosen here; the tree names no other footswitch controller.
    /// </summary>
    private const byte FootswitchController = 64;

    private readonly MidiInputService _midiInput;
    private bool _pressed;

    public MidiPedalInputSource(MidiInputService midiInput)
    {
        _midiInput = midiInput;
        _midiInput.ControlChangeReceived += OnControlChange;
    }

    public event Action<int, bool>? PedalChanged;

    public void Dispose() => _midiInput.ControlChangeReceived -= OnControlChange;

    private void OnControlChange(byte controller, byte value)
    {
        if (controller != FootswitchController) return;
        Dispatcher.UIThread.Post(() =>
        {
            bool pressed = value >= 64;
            // Half-pedal sweeps send many values; only the crossings are pedal presses and releases.
            if (pressed == _pressed) return;
            _pressed = pressed;
            PedalChanged?.Invoke(1, pressed);
        });
    }
}
