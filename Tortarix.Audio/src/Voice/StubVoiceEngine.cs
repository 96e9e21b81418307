using Tortarix.Sequencer.Model;

namespace Tortarix.Audio.Voice;

/// <summary>
/// Stands in for the native engine wherever the library is absent or has not been loaded — tools,
/// tests, and any machine without a build of <c>vokiwi</c> for its platform. Rendering hands back the
/// original take unchanged, so a voice track simply plays its recording where corrected audio would be.
/// </summary>
public sealed class StubVoiceEngine : IVoiceEngine
{
    /// <summary>
    /// The take is copied in, so the caller's buffer may change after SetTake without affecting
    /// renders.
    /// </summary>
    private float[] _take = Array.Empty<float>();
    private List<VoiceNote> _notes = new();
    private double _sampleRate = 44_100.0;

    public StubVoiceEngine(VoiceCapabilities capabilities = VoiceCapabilities.None)
    {
        Capabilities = capabilities;
    }

    public VoiceCapabilities Capabilities { get; }
    public uint NoteGeneration { get; private set; }
    public int RenderCount { get; private set; }
    public IReadOnlyList<VoiceLayer> Voices { get; private set; } = Array.Empty<VoiceLayer>();

    public bool CancelNextRender { get; set; }

    public void SetTake(ReadOnlySpan<float> samples, double sampleRate)
    {
        _take = samples.ToArray();
        _sampleRate = sampleRate;
        // Loading a new take drops the notes of the previous one, as a fresh take has not been
        // analysed yet.
        _notes = new List<VoiceNote>();
    }

    public void SetTempo(double bpm)
    {
    }

    public void SetParams(VoiceRenderParams parameters)
    {
    }

    /// <summary>
    /// Notes to report when the take is analysed — a test states exactly which notes the "engine"
    /// found, rather than asserting against an invented melody.
    /// </summary>
    public IReadOnlyList<VoiceNote>? TranscriptionOverride { get; set; }

    public IReadOnlyList<VoiceNote> Analyze()
    {
        if (TranscriptionOverride is { } overridden)
        {
            _notes = overridden.ToList();
            // The generation rises on every Analyze, overridden or not, so consumers see each
            // transcription as new. SetNotes leaves it unchanged.
            NoteGeneration++;
            return _notes;
        }

        // A plausible little four-note phrase, so tooling that runs against the stub still has
        // something to draw rather than an empty staff.
        _notes = new List<VoiceNote>
        {
            new(60, 0 * 480, 480),
            new(62, 1 * 480, 480),
            new(64, 2 * 480, 480),
            new(65, 3 * 480, 480),
        };
        NoteGeneration++;
        return _notes;
    }

    public void SetNotes(IReadOnlyList<VoiceNote> notes)
    {
        _notes = notes.ToList();
    }

    public void SetVoices(IReadOnlyList<VoiceLayer> voices)
    {
        // This matches the native refusal: a non-empty stack needs VocalDesign, while clearing
        // always succeeds.
        if (voices.Count > 0 && !Capabilities.HasFlag(VoiceCapabilities.VocalDesign))
        {
            throw new VoiceEngineException("This build of the voice engine cannot render a voice stack (harmony, formant morph, vocoder).");
        }

        Voices = [.. voices];
    }

    public void SetNoteCorrection(int index, float weight)
    {
        // Indices are checked against the current notes, so a weight can only be set after Analyze
        // or SetNotes.
        if (index < 0 || index >= _notes.Count)
        {
            throw new VoiceEngineException($"No note at index {index} to set a correction weight on.");
        }

        _notes[index] = _notes[index] with { Correction = weight };
    }

    public VoiceRender? Render()
    {
        // The cancel flag covers one render only and is reset here. A cancelled render does not
        // add to RenderCount.
        if (CancelNextRender)
        {
            CancelNextRender = false;
            return null;
        }

        RenderCount++;
        // A copy is returned, so callers that change the rendered samples leave the stored take as
        // it was.
        return new VoiceRender { Channels = [(float[])_take.Clone()], SampleRate = _sampleRate };
    }

    public void Cancel()
    {
        // Cancel arms the next Render, even when no render is running, to mimic a cancel arriving
        // mid-render.
        CancelNextRender = true;
    }

    public void Dispose()
    {
    }
}
