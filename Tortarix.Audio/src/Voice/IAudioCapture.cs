namespace Tortarix.Audio.Voice;

/// <summary>
/// Records audio input into a <see cref="CapturedTake"/>.
/// </summary>
/// <remarks>
/// The capture strategy decides which thing reads the microphone, and everything downstream of
/// it takes a <see cref="CapturedTake"/> and never learns where it came from.
/// </remarks>
public interface IAudioCapture
{
    /// <summary>
    /// This is true between Start and Stop.
    /// </summary>
    bool IsCapturing { get; }

    /// <summary>
    /// Arranges for the microphone to appear as an input, if this platform can.
    /// </summary>
    bool TryEnableInput();

    /// <summary>Begins recording.</summary>
    void Start();

    /// <summary>Ends recording and returns what was captured, or <see langword="null"/> if there is none.</summary>
    CapturedTake? Stop();
}
