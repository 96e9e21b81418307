using System.Runtime.InteropServices;

namespace Tortarix.UI.Playback.Engine;

/// <summary>
/// MP3 writer over the LAME encoder, bound by P/Invoke to libmp3lame.so.0 (Debian package
/// libmp3lame0, LAME 3.100). It takes the place of NAudio.Lame, which AudioExportFormat names and
/// NuGet does not serve. Constant bit rate; no Xing/Info tag frame, which a CBR stream does not need.
/// </summary>
internal sealed unsafe partial class LameMp3FileWriter : IAudioFileWriter
{
    private const string Lame = "libmp3lame.so.0";
    private readonly nint _lame;
    private readonly FileStream _stream;
    private byte[] _mp3 = new byte[7200];

    public LameMp3FileWriter(string path, int sampleRate, int bitrateKbps)
    {
        _lame = lame_init();
        if (_lame == 0) throw new InvalidOperationException("The MP3 encoder could not start.");
        try
        {
            _stream = File.Create(path);
        }
        catch
        {
            lame_close(_lame);
            throw;
        }
        lame_set_in_samplerate(_lame, sampleRate);
        lame_set_num_channels(_lame, 2);
        lame_set_VBR(_lame, 0); // vbr_off
        lame_set_brate(_lame, bitrateKbps);
        lame_set_bWriteVbrTag(_lame, 0);
        if (lame_init_params(_lame) < 0)
        {
            lame_close(_lame);
            _stream.Dispose();
            throw new InvalidOperationException($"The MP3 encoder refused {sampleRate} Hz at {bitrateKbps} kbit/s.");
        }
    }

    public void WriteStereoBlock(float[] left, float[] right, int sampleCount)
    {
        // LAME's worst case for a buffer: 1.25 bytes a sample plus 7200.
        int size = sampleCount * 5 / 4 + 7200;
        if (_mp3.Length < size) _mp3 = new byte[size];
        int written;
        fixed (float* l = left, r = right)
        fixed (byte* mp3 = _mp3)
            written = lame_encode_buffer_ieee_float(_lame, l, r, sampleCount, mp3, _mp3.Length);
        if (written < 0) throw new IOException($"MP3 encoding failed ({written}).");
        _stream.Write(_mp3, 0, written);
    }

    public void Dispose()
    {
        int written;
        fixed (byte* mp3 = _mp3)
            written = lame_encode_flush(_lame, mp3, _mp3.Length);
        if (written > 0) _stream.Write(_mp3, 0, written);
        lame_close(_lame);
        _stream.Dispose();
    }

    [LibraryImport(Lame)] private static partial nint lame_init();
    [LibraryImport(Lame)] private static partial int lame_set_in_samplerate(nint lame, int rate);
    [LibraryImport(Lame)] private static partial int lame_set_num_channels(nint lame, int channels);
    [LibraryImport(Lame)] private static partial int lame_set_VBR(nint lame, int mode);
    [LibraryImport(Lame)] private static partial int lame_set_brate(nint lame, int kbps);
    [LibraryImport(Lame)] private static partial int lame_set_bWriteVbrTag(nint lame, int write);
    [LibraryImport(Lame)] private static partial int lame_init_params(nint lame);
    /// <summary>Non-interleaved float samples at full scale ±1.</summary>
    [LibraryImport(Lame)] private static partial int lame_encode_buffer_ieee_float(nint lame, float* left, float* right, int samples, byte* mp3, int mp3Size);
    [LibraryImport(Lame)] private static partial int lame_encode_flush(nint lame, byte* mp3, int mp3Size);
    [LibraryImport(Lame)] private static partial int lame_close(nint lame);
}
