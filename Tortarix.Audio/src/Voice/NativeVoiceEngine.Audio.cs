using Tortarix.Native;

namespace Tortarix.Audio.Voice;

internal sealed partial class NativeVoiceEngine
{
    /// <summary>Copies one rendered channel out of the engine, trimmed to what it wrote.</summary>
    private unsafe float[] ReadChannel(int channel, long frames)
    {
        var buffer = new float[frames];
        long written;
        fixed (float* dst = buffer)
        {
            Check(NativeVokiwi.GetAudio(Ptr, channel, dst, frames, out written), "read the rendered audio");
        }
        return written >= frames ? buffer : buffer[..(int)Math.Max(0, written)];
    }
}
