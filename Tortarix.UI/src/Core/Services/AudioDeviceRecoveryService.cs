using Avalonia.Threading;
using Tortarix.Audio;
using Tortarix.Core;
using Tortarix.UI.Studio.Startup;

namespace Tortarix.UI.Core.Services;

/// <summary>
/// Keeps audio output on a device that exists: when the current output device leaves the list,
/// the saved device (if present) or the first listed one is selected.
/// </summary>
internal sealed class AudioDeviceRecoveryService
{
    // Nothing in the host reports a device change, so the trigger is this port's choice: the
    // device list is checked every two seconds on the UI thread.
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly AudioService _audio;

    public AudioDeviceRecoveryService(AudioService audio)
    {
        _audio = audio;
        new DispatcherTimer(PollInterval, DispatcherPriority.Background, (_, _) => Recover()).Start();
    }

    private void Recover()
    {
        var devices = _audio.GetOutputDevices();
        if (devices.Length == 0 || devices.Contains(_audio.GetCurrentOutputDevice()))
            return;
        var saved = UserSettingsStore.Load().AudioOutputDevice;
        var device = saved is not null && devices.Contains(saved) ? saved : devices[0];
        Logger.Warn($"Audio output device went away; switching to '{device}'");
        _audio.SetOutputDevice(device);
    }
}
