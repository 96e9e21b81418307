/*
 * Implements the same two interfaces without any native calls. Every void member does nothing, and
 * every query returns a failure or empty value (false, 0, -1, null, default meters, empty arrays
 * or strings), so callers take their no-audio paths. Init returning false matches what the adapter
 * returns when the engine fails to load. CreateSynth, SetDrumParam and the three Kiwipulse members
 * are virtual, so a subclass can override them and inherit the rest.
 */
namespace Tortarix.Audio.Vst3;

internal class NativeHostStub : INativeHost, KiwiSynth.IGeneratedMidiSource
{
    /// <summary>
    /// Capture can be toggled freely, but nothing is ever produced.
    /// </summary>
    public void SetCaptureEnabled(bool enabled) { }
    /// <summary>
    /// Reports zero notes and leaves the caller's buffer untouched.
    /// </summary>
    public int Drain(KiwiSynth.GeneratedMidiNote[] buffer) => 0;

    public bool Init() => false;
    public void Shutdown() { }
    /// <summary>
    /// LoadPlugin returns 0, while CreateSynth, RegisterKiwiSynth, RegisterKiwipulse, LoadSample
    /// and LoadClip return -1.
    /// </summary>
    public int LoadPlugin(string path) => 0;
    public void UnloadPlugin(int trackId) { }
    public void NoteOn(int trackId, int midiNote, float velocity, int durationSamples = 0) { }
    public void NoteOff(int trackId, int midiNote) { }
    public double GetHostSampleRate() => 0.0;
    public void SendCC(int trackId, byte controller, byte value) { }
    public void PitchBend(int trackId, short value) { }
    public void ShowPluginUI(int trackId, IntPtr ownerHwnd = default) { }
    public byte[]? GetPluginState(int nativeTrackId) => null;
    public bool SetPluginState(int nativeTrackId, byte[] state) => false;
    public string? GetCurrentProgramName(int nativeTrackId) => null;
    public IReadOnlyList<Tortarix.Sequencer.Midi.PluginKeyswitch> GetPluginKeyswitches(int nativeTrackId) => Array.Empty<Tortarix.Sequencer.Midi.PluginKeyswitch>();
    /// <summary>
    /// A literal 0 converts to IntPtr.Zero, the same null pointer the string-returning calls check
    /// for.
    /// </summary>
    public IntPtr ScanPlugins(string blocklist) => 0;
    public IntPtr ScanPluginDirectory(string directoryPath, string blocklist) => 0;
    public void FreeString(IntPtr ptr) { }
    public void SetTempo(double bpm) { }
    /// <summary>
    /// Virtual so a subclass can return a real synth id while the other members stay inert.
    /// </summary>
    public virtual int CreateSynth(string synthName) => -1;
    public void DestroySynth(int trackId) { }
    public virtual void SetDrumParam(int nativeTrackId, int drumSlot, int paramId, float value) { }
    public int RegisterKiwiSynth(IntPtr kwEngine) => -1;
    public void UnregisterKiwiSynth(int trackId) { }
    public virtual int RegisterKiwipulse(IntPtr kpEngine, IntPtr processFn, IntPtr transport, int playheadOffset) => -1;
    public virtual void UnregisterKiwipulse(int trackId) { }
    public virtual long GetKiwipulseFrameClock() => 0L;
    public void SetEffectParam(int trackId, int paramEncoded, float value) { }
    public float GetEffectParam(int trackId, int paramEncoded) => 0f;
    public void SetEffectOrder(int nativeTrackId, int[] order) { }
    public void SetMasterEffectParam(int paramEncoded, float value) { }
    public float GetMasterEffectParam(int paramEncoded) => 0f;
    public void SetMasterEffectOrder(int[] order) { }
    public void SetSidechainSource(int consumerNativeTrackId, int sourceNativeTrackId) { }
    public void SetMasterSidechainSource(int sourceNativeTrackId) { }
    public void TriggerSidekick(int nativeTrackId) { }
    public void SetTrackGain(int nativeTrackId, float gain) { }
    public void SetTrackPan(int nativeTrackId, float pan) { }
    public void SetMeteringEnabled(bool enabled) { }
    /// <summary>
    /// The out parameter must be assigned, so it is set to default before false is returned.
    /// </summary>
    public bool GetTrackMeter(int nativeTrackId, out ChannelMeter meter) { meter = default; return false; }
    public ChannelMeter GetMasterMeter() => default;
    public int GetTrackSpectrum(int nativeTrackId, float[] outBins) => 0;
    public void GetMasterSpectrum(float[] outBins) { }
    public int LoadSample(string path) => -1;
    public void PlaySample(int trackId, int sampleId, int midiNote, ref SampleMix mix, ref SampleEnvelope envelope, ref SampleLoop loop, ref SampleFilter filter, ref SampleEq eq) { }
    public void StopSample(int trackId, int sampleId, int midiNote, float fadeSeconds = 0f) { }
    public void StopAllSamples() { }
    public void SetSampleExpression(int trackId, float gain) { }
    public void SetSamplePitchBend(int trackId, float factor) { }
    public int LoadClip(string path) => -1;
    public void PlayClip(int trackId, int clipId, int offsetFrames, ref ClipPlayParams p) { }
    public void StopClip(int trackId, int clipId, float fadeMs, int curve) { }
    public void StopAllClips() { }
    public string[] GetOutputDevices() => [];
    public string GetCurrentOutputDevice() => "";
    public bool SetOutputDevice(string deviceName) => false;
    public void RestartAudioDevice() { }
    /// <summary>
    /// Both events exist to satisfy the interface and are never raised here.
    /// </summary>
    public event Action<int, float, bool>? MidiInputReceived;
    public event Action<byte, byte>? MidiCCReceived;
    public string[] GetMidiInputDevices() => [];
    /// <summary>
    /// Never opens a device, so no MIDI callbacks can arrive.
    /// </summary>
    public bool OpenMidiInput(int deviceIndex) => false;
    public void CloseMidiInput() { }
    public bool BeginOfflineRender(double sampleRate, int blockSize) => false;
    /// <summary>
    /// Writes nothing to the output pointers and reports failure.
    /// </summary>
    public bool RenderBlock(IntPtr outputL, IntPtr outputR, int numSamples) => false;
    public void EndOfflineRender() { }
}
