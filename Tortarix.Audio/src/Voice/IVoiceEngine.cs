using Tortarix.Sequencer.Model;

namespace Tortarix.Audio.Voice;

/// <summary>What a transformation engine can do, reported rather than assumed.</summary>
[Flags]
public enum VoiceCapabilities
{
    /// <summary>
    /// No capabilities are reported. Test individual bits with a bitwise AND.
    /// </summary>
    None = 0,

    /// <summary>Re-renders only changed output ranges rather than the whole clip.</summary>
    RangeRender = 1 << 0,

    /// <summary>Renders several voices together.</summary>
    MultiChannel = 1 << 1,

    /// <summary>Vocal design.</summary>
    VocalDesign = 1 << 2,

    /// <summary>The transformation parameters.</summary>
    VoiceParams = 1 << 3,
}

/// <summary>
/// The voice transformation engine — take analysis, note correction, layered voices and
/// rendering.
/// </summary>
public interface IVoiceEngine : IDisposable
{
    VoiceCapabilities Capabilities { get; }

    /// <summary>
    /// Identifies the current note set, so a stale result can be recognised.
    /// </summary>
    uint NoteGeneration { get; }

    /// <summary>
    /// Installs the take to transform.
    /// </summary>
    void SetTake(ReadOnlySpan<float> samples, double sampleRate);

    void SetTempo(double bpm);

    /// <summary>Installs the render parameters.</summary>
    void SetParams(VoiceRenderParams parameters);

    /// <summary>Pitch analysis of the installed take.</summary>
    IReadOnlyList<VoiceNote> Analyze();

    /// <summary>
    /// Installs the note set.
    /// </summary>
    void SetNotes(IReadOnlyList<VoiceNote> notes);

    /// <summary>Sets how strongly one note is corrected toward its target.</summary>
    void SetNoteCorrection(int index, float weight);

    /// <summary>Installs the layered voices.</summary>
    void SetVoices(IReadOnlyList<VoiceLayer> voices);

    /// <summary>
    /// Renders the take.
    /// </summary>
    VoiceRender? Render();

    /// <summary>Cancels the work in progress.</summary>
    void Cancel();
}
