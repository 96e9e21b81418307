namespace Tortarix.Audio.KiwiSynth;

/// <summary>A source of generated MIDI notes.</summary>
/// <remarks>
/// <c>Drain</c> fills the caller's buffer and returns how many notes it wrote. Taking the buffer
/// rather than returning one keeps it allocation-free to call periodically.
/// </remarks>
public interface IGeneratedMidiSource
{
    /// <summary>Start or stop capturing generated MIDI.</summary>
    void SetCaptureEnabled(bool enabled);

    /// <summary>Copy up to <c>buffer.Length</c> captured notes.</summary>
    /// <returns>How many notes were copied.</returns>
    int Drain(GeneratedMidiNote[] buffer);
}
