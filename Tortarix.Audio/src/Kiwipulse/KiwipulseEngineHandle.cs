namespace Tortarix.Audio.Kiwipulse;

using System.Runtime.InteropServices;
using Tortarix.Native;

/// <summary>
/// Safe handle around the native Kiwipulse engine, so .NET owns the engine's
/// lifecycle instead of anything else being able to free it.
/// </summary>
internal sealed class KiwipulseEngineHandle : SafeHandle
{
    public KiwipulseEngineHandle() : base(IntPtr.Zero, ownsHandle: true)
    {
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    public static KiwipulseEngineHandle Create(uint flags)
    {
        // The first argument is the ABI version this code expects, matching the check in the host
        // factory.
        KpResult result = NativeKiwipulse.Create(1, flags, out nint ptr);
        if (result != KpResult.Ok || ptr == IntPtr.Zero)
        {
            throw new KiwipulseException(
                $"Could not create the Kiwipulse engine ({result}). The Kiwipulse library may be missing " +
                "or built against a different ABI version than 1.");
        }

        // The handle is set only after a successful create, so ReleaseHandle never runs on a null
        // engine.
        var handle = new KiwipulseEngineHandle();
        handle.SetHandle(ptr);
        return handle;
    }

    protected override bool ReleaseHandle()
    {
        // Runs once, when the handle is released, and reports success unconditionally.
        NativeKiwipulse.Destroy(handle);
        return true;
    }
}
