/*
 * Chooses the Kiwipulse host implementation. ProbeLibrary checks that the native library loads and
 * reports ABI version 1, and only then is a NativeKiwipulseHost built. A failed probe, or a
 * KiwipulseException thrown during construction, yields a NullKiwipulseHost, so these failures
 * never reach the caller.
 */
namespace Tortarix.Audio.Kiwipulse;

using System.Runtime.CompilerServices;
using Tortarix.Audio.Vst3;
using Tortarix.Core;
using Tortarix.Native;

public static class KiwipulseHostFactory
{
    public static IKiwipulseHost Create(INativeHost nativeHost)
    {
        if (!ProbeLibrary())
        {
            return new NullKiwipulseHost();
        }

        try
        {
            return new NativeKiwipulseHost(nativeHost);
        }
        catch (KiwipulseException ex)
        {
            Logger.Warn($"[Kiwipulse] {ex.Message} — running without Kiwipulse.");
            return new NullKiwipulseHost();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ProbeLibrary()
    {
        try
        {
            // The version must equal 1 exactly; a library reporting 2 is refused just like one
            // reporting 0.
            int version = NativeKiwipulse.AbiVersionOf();
            if (version == 1)
            {
                return true;
            }

            Logger.Warn(
                $"[Kiwipulse] Library reports ABI v{version}, this build speaks " +
                "v1 — running without Kiwipulse.");
            return false;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            Logger.Warn("[Kiwipulse] Library is present but has no kp_abi_version — running without it.");
            return false;
        }
        catch (BadImageFormatException ex)
        {
            Logger.Warn($"[Kiwipulse] Library could not be loaded ({ex.Message}) — running without it.");
            return false;
        }
    }
}
