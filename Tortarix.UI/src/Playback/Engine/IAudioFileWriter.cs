namespace Tortarix.UI.Playback.Engine;

/// <summary>
/// Sink for an offline-rendered song. Wraps the (potentially disposable) output stream — a NAudio
/// Mp3FileWriter, a raw WAV stream, or whatever else the host wants — behind a single
/// caller-friendly shape: write a block of stereo float32 audio, take a final flush, dispose.
/// </summary>
internal interface IAudioFileWriter : IDisposable
{
    /// <summary>
    /// Writes the first sampleCount frames of left and right, which may be longer than the count.
    /// Call Dispose to finalise the file.
    /// </summary>
    void WriteStereoBlock(float[] left, float[] right, int sampleCount);
}
