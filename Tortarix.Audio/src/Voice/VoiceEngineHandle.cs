namespace Tortarix.Audio.Voice;

using System.Runtime.InteropServices;
using Tortarix.Native;

/// <summary>
/// Safe handle around the native voice engine, so .NET owns the engine's lifecycle.
/// </summary>
internal sealed class VoiceEngineHandle : SafeHandle
{
    public VoiceEngineHandle() : base(IntPtr.Zero, ownsHandle: true)
    {
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    public static VoiceEngineHandle Create()
    {
        VkResult result = NativeVokiwi.Create(NativeVokiwi.AbiVersion, out nint ptr);
        if (result != VkResult.Ok || ptr == IntPtr.Zero)
        {
            throw new VoiceEngineException(
                $"Could not create the voice engine ({result}). The Vokiwi library may be built " +
                $"against a different ABI version than {NativeVokiwi.AbiVersion}.");
        }

        var handle = new VoiceEngineHandle();
        handle.SetHandle(ptr);
        return handle;
    }

    protected override bool ReleaseHandle()
    {
        NativeVokiwi.Destroy(handle);
        return true;
    }
}
