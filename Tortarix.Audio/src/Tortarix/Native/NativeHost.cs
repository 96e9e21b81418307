/*
 * Declares the managed entry points into the native TortarixHost library, covering lifecycle and
 * offline rendering, tracks and MIDI, clips and samples, plugins, amp models, devices, capture,
 * metering, spectrum and effect order. Each partial method body is emitted by the LibraryImport
 * source generator, which converts UTF-8 strings, ref structs, out values and count-sized arrays
 * at the call boundary. Values that come back as nint are raw native pointers that these bindings
 * neither read nor release, so callers must convert and free them. Two Cdecl delegate types let
 * native code call back into managed code with MIDI events.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Tortarix.Audio.Vst3;

namespace Tortarix.Native;

/// <summary>
/// LibraryImport (source-generated) P/Invoke bindings to the TortarixHost native library.
/// The generator produces call/marshalling code at build time — no reflection-based
/// marshaller generation at runtime, which is what makes this Native-AOT safe.
/// </summary>
internal static partial class NativeHost
{
    /// <summary>
    /// Only the first group of imports uses this constant; later ones spell out the same library
    /// name "TortarixHost" as a literal, so renaming the library means changing both.
    /// </summary>
    private const string LibName = "TortarixHost";

    // -------- Lifecycle --------
    [LibraryImport(LibName, EntryPoint = "KS_Init")]
    internal static partial int Init();

    /// <summary>
    /// Takes no arguments and returns nothing, so any failure during teardown cannot be seen from
    /// managed code.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_Shutdown")]
    internal static partial void Shutdown();

    /// <summary>
    /// Returns the rate as a plain double with no status code, so there is no separate way to
    /// report that no device is running.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_GetHostSampleRate")]
    internal static partial double GetHostSampleRate();

    /// <summary>
    /// Tempo is passed as a raw double in beats per minute, and the binding performs no range
    /// check.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_SetTempo")]
    internal static partial void SetTempo(double bpm);

    /// <summary>
    /// Returns a status int, and the binding does not check it. The block size given here is the
    /// natural bound for numSamples in later RenderBlock calls.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_BeginOfflineRender")]
    internal static partial int BeginOfflineRender(double sampleRate, int blockSize);

    /// <summary>
    /// Pairs with BeginOfflineRender and returns nothing.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_EndOfflineRender")]
    internal static partial void EndOfflineRender();

    /// <summary>
    /// Takes raw pointers rather than arrays, so nothing is pinned or copied. The caller must keep
    /// both buffers fixed and at least numSamples floats long while the call runs, for example by
    /// using stackalloc or a fixed statement.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_RenderBlock")]
    internal static unsafe partial int RenderBlock(
        float* outputL,
        float* outputR,
        int numSamples);

    // -------- Track / MIDI --------
    [LibraryImport(LibName, EntryPoint = "KS_CreateSynth", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int CreateSynth(string synthName);

    /// <summary>
    /// Takes the track id as a plain int, and the binding does not check whether that id still
    /// exists.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_DestroySynth")]
    internal static partial void DestroySynth(int trackId);

    /// <summary>
    /// Velocity is a float and the duration is given in samples, not milliseconds, so at 48000 Hz a
    /// half-second note is 24000.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_NoteOn")]
    internal static partial void NoteOn(int trackId, int note, float velocity, int durationSamples);

    [LibraryImport(LibName, EntryPoint = "KS_NoteOff")]
    internal static partial void NoteOff(int trackId, int note);

    /// <summary>
    /// Gain and pan pass through unclamped, and any limits are enforced only on the native side.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_SetTrackGain")]
    internal static partial void SetTrackGain(int trackId, float gain);

    [LibraryImport(LibName, EntryPoint = "KS_SetTrackPan")]
    internal static partial void SetTrackPan(int trackId, float pan);

    /// <summary>
    /// Controller and value are passed as full ints with no masking to 7 bits.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_SendCC")]
    internal static partial void SendCC(int trackId, int controller, int value);

    [LibraryImport(LibName, EntryPoint = "KS_PitchBend")]
    internal static partial void PitchBend(int trackId, int value);

    /// <summary>
    /// This call and SetSamplePitchBend carry float gain and factor values, while PitchBend above
    /// takes an int value.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_SetSampleExpression")]
    internal static partial void SetSampleExpression(int trackId, float gain);

    [LibraryImport(LibName, EntryPoint = "KS_SetSamplePitchBend")]
    internal static partial void SetSamplePitchBend(int trackId, float factor);

    // -------- Tortarix built-in instruments --------
    [LibraryImport(LibName, EntryPoint = "KS_RegisterKiwiSynth")]
    internal static partial int RegisterKiwiSynth(nint kwEngine);

    /// <summary>
    /// Takes the id returned by RegisterKiwiSynth, not the engine pointer.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_UnregisterKiwiSynth")]
    internal static partial void UnregisterKiwiSynth(int trackId);

    /// <summary>
    /// All three nint arguments are opaque addresses handed through unchanged. Whatever they point
    /// to, including the function at processFn, must stay valid for as long as native code may use
    /// it.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_RegisterKiwipulse")]
    internal static partial int RegisterKiwipulse(nint kpEngine, nint processFn, nint transport, int playheadOffset);

    [LibraryImport(LibName, EntryPoint = "KS_UnregisterKiwipulse")]
    internal static partial void UnregisterKiwipulse(int trackId);

    /// <summary>
    /// Returns a 64-bit frame count, so the clock does not wrap the way a 32-bit int would, which
    /// happens after about 12 hours at 48 kHz.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_GetKiwipulseFrameClock")]
    internal static partial long GetKiwipulseFrameClock();

    // -------- Clips --------
    [LibraryImport(LibName, EntryPoint = "KS_LoadClip", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int LoadClip(string path);

    /// <summary>
    /// Because p is passed by ref, native code receives the address of the caller's struct, and
    /// that address is valid only during this call.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_PlayClip")]
    internal static partial void PlayClip(
        int trackId, int clipId, int offsetFrames, ref ClipPlayParams p);

    /// <summary>
    /// The fade time is in milliseconds here, while StopSample takes seconds.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_StopClip")]
    internal static partial void StopClip(int trackId, int clipId, float fadeMs, int curve);

    [LibraryImport(LibName, EntryPoint = "KS_StopAllClips")]
    internal static partial void StopAllClips();

    /// <summary>
    /// A null blocklistJson is passed to native code as a null pointer. The result is a raw native
    /// pointer that this binding does not decode.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "KS_ScanPluginDirectory", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial nint ScanPluginDirectory(string directoryPath,
        string? blocklistJson);

    [LibraryImport(LibName, EntryPoint = "KS_ScanPluginFile", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial nint ScanPluginFile(string filePath);

    [LibraryImport(LibName, EntryPoint = "KS_ScanPlugins", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial nint ScanPlugins(string? blocklistJson);

    /// <summary>Returns the size via <paramref name="outSize"/>.
    /// Caller frees with FreeState.</summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_GetPluginState")]
    internal static partial nint GetPluginState(int trackId, out int outSize);

    /// <summary>
    /// Releases buffers such as the one returned by GetPluginState. Passing a pointer that did not
    /// come from the native library is outside what this binding can check.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_FreeState")]
    internal static partial void FreeState(nint data);

    /// <summary>
    /// Returns a status or id int, and the path is converted to a null-terminated UTF-8 string for
    /// the duration of the call.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_LoadPlugin", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int LoadPlugin(string path);

    /// <summary>
    /// The parameter identifier is one packed int, so callers must use the same encoding that the
    /// native side decodes.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_SetEffectParam")]
    internal static partial void SetEffectParam(int trackId, int paramEncoded, float value);

    [LibraryImport("TortarixHost", EntryPoint = "KS_GetEffectParam")]
    internal static partial float GetEffectParam(int trackId, int paramEncoded);

    [LibraryImport("TortarixHost", EntryPoint = "KS_SetMasterEffectParam")]
    internal static partial void SetMasterEffectParam(int paramEncoded, float value);

    [LibraryImport("TortarixHost", EntryPoint = "KS_GetMasterEffectParam")]
    internal static partial float GetMasterEffectParam(int paramEncoded);

    [LibraryImport("TortarixHost", EntryPoint = "KS_UnloadPlugin")]
    internal static partial void UnloadPlugin(int trackId);

    /// <summary>
    /// Native code reads size bytes from data. The pointer must stay valid during the call, and
    /// size must match the buffer's length.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_SetPluginState")]
    internal static unsafe partial int SetPluginState(int trackId, nint data, int size);

    [LibraryImport("TortarixHost", EntryPoint = "KS_SetOutputDevice", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int SetOutputDevice(string deviceName);

    /// <summary>
    /// Returns a raw char pointer that is not converted to a string here.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_GetCurrentOutputDevice")]
    internal static partial nint GetCurrentOutputDevice();

    /// <summary>
    /// Frees a native string allocation and takes the pointer exactly as it was returned.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_FreeString")]
    internal static partial void FreeString(nint str);

    [LibraryImport("TortarixHost", EntryPoint = "KS_RestartAudioDevice")]
    internal static partial void RestartAudioDevice();

    /// <summary>
    /// ownerHwnd is passed as a plain handle value, and nint.Zero is passed through unchanged.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_ShowPluginUI")]
    internal static unsafe partial void ShowPluginUI(int trackId, nint ownerHwnd);

    [LibraryImport("TortarixHost", EntryPoint = "KS_SetDrumParam")]
    internal static partial void SetDrumParam(int trackId, int drumSlot, int paramId, float value);

    [LibraryImport("TortarixHost", EntryPoint = "KS_GetAmpParam")]
    internal static partial float GetAmpParam(int trackId, int paramIndex);

    /// <summary>
    /// Like GetCurrentOutputDevice, this returns an unconverted native pointer.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_GetCurrentProgramName")]
    internal static partial nint GetCurrentProgramName(int trackId);

    [LibraryImport("TortarixHost", EntryPoint = "KS_SetAmpParam")]
    internal static partial void SetAmpParam(int trackId, int paramIndex, float value);

    /// <summary>
    /// namFilePath is marshalled as UTF-8, so paths with non-ASCII characters arrive intact as
    /// UTF-8 bytes.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_LoadAmpModel", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int LoadAmpModel(int trackId, string namFilePath);

    [LibraryImport("TortarixHost", EntryPoint = "KS_UnloadAmpModel")]
    internal static partial void UnloadAmpModel(int trackId);

    /// <summary>
    /// Both device-list calls return raw pointers whose layout is defined natively.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_GetOutputDevices")]
    internal static unsafe partial nint GetOutputDevices();

    [LibraryImport("TortarixHost", EntryPoint = "KS_GetMidiInputDevices")]
    internal static unsafe partial nint GetMidiInputDevices();

    [LibraryImport("TortarixHost", EntryPoint = "KS_CloseMidiInput")]
    internal static partial void CloseMidiInput();

    /// <summary>
    /// Uses an int flag instead of bool, which avoids choosing a bool marshalling.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_SetGeneratedMidiCaptureEnabled")]
    internal static partial void SetGeneratedMidiCaptureEnabled(int enabled);

    /// <summary>
    /// The binding keeps no reference to callback. The caller must hold the delegate alive in a
    /// field until the input is closed, or the garbage collector may free it while native code
    /// still calls it.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_OpenMidiInput")]
    internal static partial int OpenMidiInput(int deviceIndex, MidiInputCallbackDelegate? callback, nint userData);

    /// <summary>
    /// The generator treats capacity as the element count, so capacity must not exceed
    /// buffer.Length. The [Out] attribute makes the elements written by native code visible in the
    /// managed array.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_DrainGeneratedMidi")]
    internal static unsafe partial int DrainGeneratedMidi(
        [MarshalUsing(CountElementName = nameof(capacity))] [Out] NativeGeneratedMidi[] buffer,
        int capacity);

    [LibraryImport("TortarixHost", EntryPoint = "KS_StartCapture")]
    internal static partial void StartCapture();

    [LibraryImport("TortarixHost", EntryPoint = "KS_StopCapture")]
    internal static partial void StopCapture();

    [LibraryImport("TortarixHost", EntryPoint = "KS_IsCapturing")]
    internal static partial int IsCapturing();

    [LibraryImport("TortarixHost", EntryPoint = "KS_SetAudioInputEnabled")]
    internal static partial int SetAudioInputEnabled(int enabled);

    [LibraryImport("TortarixHost", EntryPoint = "KS_IsAudioInputEnabled")]
    internal static partial int IsAudioInputEnabled();

    /// <summary>
    /// Here too, capacity is the float count and must be no larger than the array's length.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_DrainCapture")]
    internal static unsafe partial int DrainCapture(
        [MarshalUsing(CountElementName = nameof(capacity))] [Out] float[] buffer,
        int capacity);

    [LibraryImport("TortarixHost", EntryPoint = "KS_CaptureOverflowed")]
    internal static partial int CaptureOverflowed();

    [LibraryImport("TortarixHost", EntryPoint = "KS_SetMeteringEnabled")]
    internal static partial void SetMeteringEnabled(int enabled);

    /// <summary>
    /// Sidechain sources are identified by track id, with no managed check against self-reference.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_SetSidechainSource")]
    internal static partial void SetSidechainSource(int trackId, int sourceTrackId);

    [LibraryImport("TortarixHost", EntryPoint = "KS_SetMasterSidechainSource")]
    internal static partial void SetMasterSidechainSource(int sourceTrackId);

    [LibraryImport("TortarixHost", EntryPoint = "KS_TriggerSidekick")]
    internal static partial void TriggerSidekick(int trackId);

    [LibraryImport("TortarixHost", EntryPoint = "KS_LoadSample", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int LoadSample(string path);

    /// <summary>
    /// The fade time is given in seconds.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_StopSample")]
    internal static unsafe partial void StopSample(int trackId, int sampleId,
        int midiNote, float fadeSeconds);

    /// <summary>
    /// Five structs are each passed by reference, so native code sees the caller's copies only
    /// during the call.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_PlaySample")]
    internal static unsafe partial void PlaySample(int trackId, int sampleId,
        int midiNote, ref SampleMix mix, ref SampleEnvelope envelope,
        ref SampleLoop loop, ref SampleFilter filter, ref SampleEq eq);

    [LibraryImport("TortarixHost", EntryPoint = "KS_StopAllSamples")]
    internal static partial void StopAllSamples();

    /// <summary>
    /// NativeMeter is filled through an out pointer, and the int result is returned separately.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_GetTrackMeter")]
    internal static unsafe partial int GetTrackMeter(int trackId, out NativeMeter outMeter);

    [LibraryImport("TortarixHost", EntryPoint = "KS_GetMasterMeter")]
    internal static unsafe partial void GetMasterMeter(out NativeMeter outMeter);

    /// <summary>
    /// binCount sets how many floats are marshalled back into outBins.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_GetTrackSpectrum")]
    internal static unsafe partial int GetTrackSpectrum(int trackId,
        [MarshalUsing(CountElementName = nameof(binCount))] [Out] float[] outBins,
        int binCount);

    [LibraryImport("TortarixHost", EntryPoint = "KS_GetMasterSpectrum")]
    internal static unsafe partial void GetMasterSpectrum(
        [MarshalUsing(CountElementName = nameof(binCount))] [Out] float[] outBins,
        int binCount);

    /// <summary>
    /// capacity limits how many keyswitch entries can be written back.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_GetPluginKeyswitches")]
    internal static unsafe partial int GetPluginKeyswitches(int trackId,
        [MarshalUsing(CountElementName = nameof(capacity))] [Out] PluginKeyswitchNative[] outBuffer,
        int capacity);

    /// <summary>
    /// The Cdecl attribute fixes the calling convention of function pointers made from this
    /// delegate. userData returns unchanged whatever value was registered with it.
    /// </summary>
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal delegate void MidiCCCallbackDelegate(int controller, int value, nint userData);

    /// <summary>
    /// isNoteOn is an int, not a bool, matching the other flag arguments in this class.
    /// </summary>
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal delegate void MidiInputCallbackDelegate(int note, float velocity, int isNoteOn, nint userData);

    /// <summary>
    /// As with OpenMidiInput, the delegate must outlive its registration.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_SetMidiCCCallback")]
    internal static partial void SetMidiCCCallback(MidiCCCallbackDelegate? callback, nint userData);

    // -------- Per-track FX chain reorder --------
    [LibraryImport("TortarixHost", EntryPoint = "KS_SetEffectOrder")]
    internal static unsafe partial void SetEffectOrder(int trackId,
        [MarshalAs(UnmanagedType.LPArray)] int[] order, int count);

    /// <summary>
    /// The count is passed separately from the array, so it must be no larger than order.Length.
    /// </summary>
    [LibraryImport("TortarixHost", EntryPoint = "KS_SetMasterEffectOrder")]
    internal static unsafe partial void SetMasterEffectOrder(
        [MarshalAs(UnmanagedType.LPArray)] int[] order, int count);
}
