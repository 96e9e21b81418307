/*
 * Controls native sample playback per track: Play starts a sample at a MIDI note with its DSP
 * settings passed by ref, and Stop ends the note named by the same track, path and note.
 */
namespace Tortarix.Audio.Sfz;

using Vst3 = Vst3;

/// <summary>
/// Drives real-time sample playback on the native sampler DSP.
/// </summary>
public interface ISamplePlayer
{
    void Play(int trackId, string samplePath, int midiNote,
              ref Vst3.SampleMix mix,
              ref Vst3.SampleEnvelope envelope,
              ref Vst3.SampleLoop loop,
              ref Vst3.SampleFilter filter,
              ref Vst3.SampleEq eq);

    void Preload(string samplePath);

    void SetExpression(int trackId, float gain);

    void SetPitchBend(int trackId, float factor);

    void Stop(int trackId, string samplePath, int midiNote, float fadeSeconds = 0f);
}
