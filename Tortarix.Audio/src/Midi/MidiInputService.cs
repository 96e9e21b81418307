using Tortarix.Audio.Vst3;

namespace Tortarix.Audio.Midi;

/// <summary>A note from a MIDI keyboard (or a stand-in for one); velocity is 0..1.</summary>
public readonly record struct RawMidiInputEvent(int Note, float Velocity, bool IsNoteOn);

/// <summary>
/// The MIDI keyboard input of the native host: lists devices, opens one, and raises its notes and
/// controller changes. The events arrive on a native thread.
/// </summary>
public sealed class MidiInputService
{
    private readonly INativeHost _host;

    public MidiInputService(INativeHost host)
    {
        _host = host;
        host.MidiInputReceived += (note, velocity, isNoteOn) => NoteReceived?.Invoke(new RawMidiInputEvent(note, velocity, isNoteOn));
        host.MidiCCReceived += (controller, value) => ControlChangeReceived?.Invoke(controller, value);
    }

    public event Action<RawMidiInputEvent>? NoteReceived;

    /// <summary>Controller number and value, 0..127.</summary>
    public event Action<byte, byte>? ControlChangeReceived;

    public bool IsOpen { get; private set; }

    public IReadOnlyList<string> GetAvailableDevices() => _host.GetMidiInputDevices();

    /// <summary>Opens the device at this index of <see cref="GetAvailableDevices"/>, closing any open one.</summary>
    public bool Open(int deviceIndex)
    {
        Close();
        IsOpen = _host.OpenMidiInput(deviceIndex);
        return IsOpen;
    }

    public void Close()
    {
        if (!IsOpen) return;
        _host.CloseMidiInput();
        IsOpen = false;
    }
}
