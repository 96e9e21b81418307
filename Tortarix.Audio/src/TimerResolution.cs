/*
 * Raises the Windows system timer resolution to 1 ms while an instance is active and restores it
 * on End, Dispose or finalization. The _active flag pairs each timeBeginPeriod call with one
 * timeEndPeriod call, so repeated Begin or End calls do nothing. On other platforms only the flag
 * changes.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Tortarix.Audio;

internal sealed partial class TimerResolution : IDisposable
{
    private bool _active;

    [SupportedOSPlatform("windows")]
    [LibraryImport("winmm.dll")]
    private static partial uint timeBeginPeriod(uint period);

    [SupportedOSPlatform("windows")]
    [LibraryImport("winmm.dll")]
    private static partial uint timeEndPeriod(uint period);

    ~TimerResolution()
    {
        End();
    }

    public void Dispose()
    {
        End();
        GC.SuppressFinalize(this);
    }

    public void Begin()
    {
        if (this._active)
        {
            return;
        }
        // Raise wall-time resolution for the playback session so wake-up sleeps
        // land near their target. Windows-only; non-Windows hosts no-op.
        if (OperatingSystem.IsWindows())
        {
            _ = timeBeginPeriod(1);
        }
        this._active = true;
    }

    public void End()
    {
        if (!this._active)
        {
            return;
        }
        if (OperatingSystem.IsWindows())
        {
            _ = timeEndPeriod(1);
        }
        this._active = false;
    }
}
