/*
 * Contract between the sequencer side and the native audio engine. Samples, clips and plugins are
 * loaded by path and return int ids, and the play, stop and per-track calls take int ids as well.
 * Per-voice sample settings travel as the four structs below plus an eq struct, all passed by ref.
 * The interface also covers plugin scanning and state, per-track and master effects, metering,
 * spectrum, MIDI input, output device choice and offline rendering.
 */
using Tortarix.Sequencer.Midi;

namespace Tortarix.Audio.Vst3;

/// <summary>
/// Mutable public field bundles for PlaySample; callers fill the fields directly and pass them by
/// ref, so they are not copied on the call.
/// </summary>
public struct SampleMix { public int PitchKeyCenter; public float Velocity; public float Pan; public float Volume; public int SampleOffset; public int SampleEnd; public float TuneCents; public float Width; public float GlideFromSemitones; }
public struct SampleEnvelope { public float ReleaseSeconds; public float HoldSeconds; public float ReleaseShape; }
public struct SampleLoop { public int Mode; public int Start; public int End; }
public struct SampleFilter { public int Type; public float CutoffHz; public float ResonanceDb; public int Type2; public float CutoffHz2; public float ResonanceDb2; }

public interface INativeHost
{
    bool Init();
    void Shutdown();
    int LoadSample(string path);
    int LoadClip(string path);
    int LoadPlugin(string path);

    void PlaySample(int trackId, int sampleId, int midiNote, ref SampleMix mix, ref SampleEnvelope envelope, ref SampleLoop loop, ref SampleFilter filter, ref SampleEq eq);
    void PlayClip(int trackId, int clipId, int offsetFrames, ref ClipPlayParams p);

    void StopSample(int trackId, int sampleId, int midiNote, float fadeSeconds = 0f);
    void StopClip(int trackId, int clipId, float fadeMs, int curve);
    void StopAllSamples();
    void StopAllClips();

    int RegisterKiwiSynth(nint kwEngine);
    void UnregisterKiwiSynth(int trackId);

    /// <summary>
    /// Takes the engine, a process function and a transport as raw nint pointers; it returns an
    /// int, and the matching unregister call takes an int track id.
    /// </summary>
    int RegisterKiwipulse(nint kpEngine, nint processFn, nint transport, int playheadOffset);
    void UnregisterKiwipulse(int trackId);
    long GetKiwipulseFrameClock();

    int CreateSynth(string synthName);
    void DestroySynth(int trackId);

    bool RenderBlock(nint outputL, nint outputR, int numSamples);
    void SetTempo(double bpm);

    /// <summary>
    /// Both scans return a raw nint instead of a managed string; FreeString accepts an nint of that
    /// kind.
    /// </summary>
    nint ScanPluginDirectory(string directoryPath, string blocklist);
    nint ScanPlugins(string blocklist);
    void FreeString(nint ptr);

    void ShowPluginUI(int nativeTrackId, nint ownerHwnd = 0);
    bool SetPluginState(int nativeTrackId, byte[] state);
    byte[]? GetPluginState(int nativeTrackId);
    string? GetCurrentProgramName(int nativeTrackId);
    IReadOnlyList<PluginKeyswitch> GetPluginKeyswitches(int nativeTrackId);
    /// <summary>
    /// durationSamples defaults to 0; Vst3MidiOutput passes 0 when a note has no length or the
    /// sample rate is unknown.
    /// </summary>
    void NoteOn(int nativeTrackId, int midiNote, float velocity, int durationSamples = 0);
    void NoteOff(int nativeTrackId, int midiNote);
    void SendCC(int nativeTrackId, byte controller, byte value);
    void PitchBend(int nativeTrackId, short value);

    void SetTrackGain(int nativeTrackId, float gain);
    void SetTrackPan(int nativeTrackId, float pan);
    void SetSampleExpression(int trackId, float gain);
    void SetSamplePitchBend(int trackId, float factor);
    void SetEffectParam(int nativeTrackId, int paramEncoded, float value);
    float GetEffectParam(int nativeTrackId, int paramEncoded);
    void SetDrumParam(int nativeTrackId, int drumSlot, int paramId, float value);
    void SetEffectOrder(int nativeTrackId, int[] order);
    void SetMasterEffectParam(int paramEncoded, float value);
    float GetMasterEffectParam(int paramEncoded);
    void SetMasterEffectOrder(int[] order);
    void SetSidechainSource(int consumerNativeTrackId, int sourceNativeTrackId);
    void SetMasterSidechainSource(int sourceNativeTrackId);
    void TriggerSidekick(int nativeTrackId);
    void UnloadPlugin(int nativeTrackId);

    void SetMeteringEnabled(bool enabled);
    /// <summary>
    /// Track meters report success through the bool with the reading in an out parameter, while the
    /// master meter is returned directly.
    /// </summary>
    bool GetTrackMeter(int nativeTrackId, out ChannelMeter meter);
    ChannelMeter GetMasterMeter();

    /// <summary>
    /// Spectrum calls fill an array the caller supplies rather than allocating one; the track
    /// variant also returns an int.
    /// </summary>
    int GetTrackSpectrum(int nativeTrackId, float[] outBins);
    void GetMasterSpectrum(float[] outBins);

    bool OpenMidiInput(int deviceIndex);
    void CloseMidiInput();
    string[] GetMidiInputDevices();
    event Action<int, float, bool> MidiInputReceived;
    event Action<byte, byte> MidiCCReceived;

    string[] GetOutputDevices();
    string GetCurrentOutputDevice();

    bool SetOutputDevice(string deviceName);
    void RestartAudioDevice();

    double GetHostSampleRate();
    /// <summary>
    /// Offline rendering is bracketed by Begin and End calls and carries its own sample rate and
    /// block size.
    /// </summary>
    bool BeginOfflineRender(double sampleRate, int blockSize);
    void EndOfflineRender();
}
