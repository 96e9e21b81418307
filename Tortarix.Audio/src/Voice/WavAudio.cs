namespace Tortarix.Audio.Voice;

/// <summary>Reads a WAV file down to mono floats and writes floats as a 32-bit float WAV.</summary>
public static class WavAudio
{
    /// <summary>
    /// PCM of 16, 24 or 32 bits and 32-bit float, channels averaged to one. Chunks are walked by
    /// their sizes, an odd-sized chunk being followed by a pad byte.
    /// </summary>
    public static (float[] Samples, double SampleRate) ReadMono(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 12 || !Tag(bytes, 0, "RIFF") || !Tag(bytes, 8, "WAVE"))
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a WAV file.");
        int format = 0, channels = 0, bits = 0, rate = 0, dataAt = -1, dataSize = 0, size = 0;
        for (var p = 12; p + 8 <= bytes.Length; p += 8 + size + (size & 1))
        {
            size = BitConverter.ToInt32(bytes, p + 4);
            if (size < 0) break;
            if (Tag(bytes, p, "fmt ") && size >= 16)
            {
                format = BitConverter.ToUInt16(bytes, p + 8);
                channels = BitConverter.ToUInt16(bytes, p + 10);
                rate = BitConverter.ToInt32(bytes, p + 12);
                bits = BitConverter.ToUInt16(bytes, p + 22);
                // WAVE_FORMAT_EXTENSIBLE names the real format in its sub-format.
                if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(bytes, p + 32);
            }
            else if (Tag(bytes, p, "data"))
            {
                dataAt = p + 8;
                dataSize = Math.Min(size, bytes.Length - dataAt);
            }
        }
        if (dataAt < 0 || channels < 1 || rate <= 0 || !(format == 1 && bits is 16 or 24 or 32 || format == 3 && bits == 32))
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a PCM or float WAV.");

        int frameBytes = channels * bits / 8, frames = dataSize / frameBytes;
        var samples = new float[frames];
        for (var f = 0; f < frames; f++)
        {
            float sum = 0;
            for (var c = 0; c < channels; c++)
            {
                var s = dataAt + f * frameBytes + c * bits / 8;
                sum += format == 3 ? BitConverter.ToSingle(bytes, s)
                    : bits == 16 ? BitConverter.ToInt16(bytes, s) / 32768f
                    : bits == 24 ? (bytes[s] << 8 | bytes[s + 1] << 16 | bytes[s + 2] << 24) / 2147483648f
                    : BitConverter.ToInt32(bytes, s) / 2147483648f;
            }
            samples[f] = sum / channels;
        }
        return (samples, rate);
    }

    /// <summary>Writes the channels (of equal length) interleaved as 32-bit float samples.</summary>
    public static void Write(string path, IReadOnlyList<float[]> channels, double sampleRate)
    {
        int count = channels.Count, frames = count == 0 ? 0 : channels[0].Length, rate = (int)Math.Round(sampleRate);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8); writer.Write(36 + frames * count * 4); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)3); writer.Write((short)count);
        writer.Write(rate); writer.Write(rate * count * 4); writer.Write((short)(count * 4)); writer.Write((short)32);
        writer.Write("data"u8); writer.Write(frames * count * 4);
        for (var f = 0; f < frames; f++)
            foreach (var channel in channels) writer.Write(f < channel.Length ? channel[f] : 0f);
    }

    private static bool Tag(byte[] bytes, int at, string tag) =>
        at + 4 <= bytes.Length && bytes[at] == tag[0] && bytes[at + 1] == tag[1] && bytes[at + 2] == tag[2] && bytes[at + 3] == tag[3];
}
