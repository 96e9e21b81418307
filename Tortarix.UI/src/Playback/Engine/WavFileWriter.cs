using System.Buffers.Binary;

namespace Tortarix.UI.Playback.Engine;

/// <summary>
/// Writes rendered stereo float32 audio as a 16-bit PCM WAV file. The header is written with
/// empty sizes first and completed on Dispose, once the length of the data is known.
/// </summary>
internal sealed class WavFileWriter : IAudioFileWriter
{
    private const int HeaderBytes = 44;
    private readonly int _sampleRate;
    private readonly FileStream _stream;
    private byte[] _buffer = [];
    private long _dataBytes;

    public WavFileWriter(string path, int sampleRate)
    {
        _sampleRate = sampleRate;
        _stream = File.Create(path);
        _stream.Write(new byte[HeaderBytes]);
    }

    public void WriteStereoBlock(float[] left, float[] right, int sampleCount)
    {
        int bytes = sampleCount * 4;
        if (_buffer.Length < bytes) _buffer = new byte[bytes];
        for (int i = 0; i < sampleCount; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(_buffer.AsSpan(i * 4), ToPcm16(left[i]));
            BinaryPrimitives.WriteInt16LittleEndian(_buffer.AsSpan(i * 4 + 2), ToPcm16(right[i]));
        }
        _stream.Write(_buffer, 0, bytes);
        _dataBytes += bytes;
    }

    public void Dispose()
    {
        _stream.Position = 0;
        using (var w = new BinaryWriter(_stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            w.Write("RIFF"u8); w.Write((uint)(HeaderBytes - 8 + _dataBytes)); w.Write("WAVE"u8);
            // fmt: PCM (1), 2 channels, rate, bytes a second, 4 bytes a frame, 16 bits a sample.
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2);
            w.Write(_sampleRate); w.Write(_sampleRate * 4); w.Write((short)4); w.Write((short)16);
            w.Write("data"u8); w.Write((uint)_dataBytes);
        }
        _stream.Dispose();
    }

    /// <summary>Full scale is ±1; louder samples are clipped rather than wrapped.</summary>
    private static short ToPcm16(float sample) => (short)MathF.Round(Math.Clamp(sample, -1f, 1f) * short.MaxValue);
}
