/*
 * Forwards each INativeHost call to the NativeHost P/Invoke layer and converts between managed
 * values and native buffers. Strings and plugin state returned by native code are copied into
 * managed objects, then released through FreeString or FreeState in a finally block, so the native
 * memory is freed even if the copy throws. Two latched flags turn missing metering and
 * generated-MIDI entry points into silent default results after the first
 * EntryPointNotFoundException. Other optional entry points catch that exception on each call. MIDI
 * input delegates are held in fields while a device is open, and Drain reuses one scratch array
 * across calls.
 */
using System.Runtime.InteropServices;
using System.Text;
using Tortarix.Core;
using Tortarix.Native;

namespace Tortarix.Audio.Vst3;

/// <summary>
/// One instance serves both the host interface and KiwiSynth generated-MIDI draining, so the
/// capture flag and scratch buffer live beside the other native-call state.
/// </summary>
internal sealed class NativeHostAdapter : INativeHost, KiwiSynth.IGeneratedMidiSource
{
    /// <summary>
    /// Keeps the delegates handed to native code reachable while native code may still call them.
    /// OpenMidiInput replaces them and CloseMidiInput clears them.
    /// </summary>
    private NativeHost.MidiInputCallbackDelegate? _midiCallback;
    private NativeHost.MidiCCCallbackDelegate? _midiCCCallback;
    /// <summary>
    /// Shared by pan, metering and spectrum calls. Once any of them hits a missing entry point, all
    /// of them return their default without calling native code again.
    /// </summary>
    private bool _meteringBridgeMissing;   // latched on first EntryPointNotFoundException
    /// <summary>
    /// Latched the same way, but only by SetCaptureEnabled and Drain.
    /// </summary>
    private bool _generatedMidiBridgeMissing;
    /// <summary>
    /// Grows only when a caller passes a larger buffer, so repeated draining with the same buffer
    /// size does not allocate.
    /// </summary>
    private NativeGeneratedMidi[]? _generatedMidiScratch;

    public bool Init()
    {
        try
        {
            // Native code reports success as 1. Any other value, including 0 or a negative number,
            // gives false.
            return NativeHost.Init() == 1;
        }
        catch (DllNotFoundException dllEx)
        {
            // Native audio engine failed to load. Degrade to no-audio so the
            // UI still shows rather than hard-crashing.
            Logger.Error($"[NativeHost] Native audio engine failed to load — running without audio. {dllEx.Message}");
            return false;
        }
        catch (Exception ex)
        {
            // Any other init exception is logged in full, which includes the stack trace, and also
            // yields false, so the caller sees one failure value for both cases.
            Logger.Error($"[NativeHost] Native audio engine init failed — running without audio. {ex}");
            return false;
        }
    }

    public void Shutdown()
    {
        // Unlike Init, this catches nothing, so any exception from the native call reaches the
        // caller.
        NativeHost.Shutdown();
    }

    public int LoadPlugin(string path)
    {
        // The entering and returned log lines bracket the native call, so a crash inside the
        // loader leaves the first line without the second.
        Logger.Debug($"[NativeHost] LoadPlugin entering: {path}");
        var result = NativeHost.LoadPlugin(path);
        Logger.Debug($"[NativeHost] LoadPlugin returned: {result}");
        return result;
    }

    public void UnloadPlugin(int trackId)
    {
        NativeHost.UnloadPlugin(trackId);
    }

    public void NoteOn(int trackId, int midiNote, float velocity, int durationSamples = 0)
    {
        // A durationSamples of 0 is passed through unchanged. Its meaning is left to the native
        // side.
        NativeHost.NoteOn(trackId, midiNote, velocity, durationSamples);
    }

    public void NoteOff(int trackId, int midiNote)
    {
        NativeHost.NoteOff(trackId, midiNote);
    }

    public double GetHostSampleRate()
    {
        // Swallow DllNotFoundException so this can be polled even when the
        // native audio engine is not loaded.
        try
        {
            // Only a missing library is swallowed. Other exceptions from this call still
            // propagate.
            return NativeHost.GetHostSampleRate();
        }
        catch (DllNotFoundException)
        {
            return 0.0;
        }
    }

    public void SendCC(int trackId, byte controller, byte value)
    {
        NativeHost.SendCC(trackId, controller, value);
    }

    public void PitchBend(int trackId, short value)
    {
        NativeHost.PitchBend(trackId, value);
    }

    public void ShowPluginUI(int trackId, IntPtr ownerHwnd = default)
    {
        Logger.Debug($"[NativeHost] ShowPluginUI entering: trackId={trackId}, ownerHwnd={ownerHwnd}");
        NativeHost.ShowPluginUI(trackId, ownerHwnd);
        Logger.Debug("[NativeHost] ShowPluginUI returned");
    }

    public byte[]? GetPluginState(int nativeTrackId)
    {
        Logger.Debug($"[NativeHost] GetPluginState entering: trackId={nativeTrackId}");
        // Native code allocates the state blob and reports its byte length in size.
        var ptr = NativeHost.GetPluginState(nativeTrackId, out var size);
        Logger.Debug($"[NativeHost] GetPluginState returned: ptr={ptr}, size={size}");
        // A null pointer or a size of zero or less returns null without calling FreeState.
        if (ptr == IntPtr.Zero || size <= 0) return null;
        try
        {
            var buffer = new byte[size];
            // Copies exactly size bytes. For example, a size of 2048 gives a 2048-byte managed
            // array that no longer depends on the native buffer.
            Marshal.Copy(ptr, buffer, 0, size);
            return buffer;
        }
        finally
        {
            // Runs even if the array allocation or the copy throws, so the native blob is released
            // exactly once.
            NativeHost.FreeState(ptr);
        }
    }

    public bool SetPluginState(int nativeTrackId, byte[] state)
    {
        Logger.Debug($"[NativeHost] SetPluginState entering: trackId={nativeTrackId}, size={state.Length}");
        unsafe
        {
            // Pins the array so the GC cannot move it while native code reads through the pointer.
            // The pin ends when the block exits. An empty array pins to a null pointer and is sent
            // with length 0.
            fixed (byte* ptr = state)
            {
                var result = NativeHost.SetPluginState(nativeTrackId, (IntPtr)ptr, state.Length) == 1;
                Logger.Debug($"[NativeHost] SetPluginState returned: {result}");
                return result;
            }
        }
    }

    public string? GetCurrentProgramName(int nativeTrackId)
    {
        // The extern may be missing on older native DLLs; a missing entry
        // point falls back to "no name" silently.
        IntPtr ptr;
        try
        {
            ptr = NativeHost.GetCurrentProgramName(nativeTrackId);
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        // A null pointer means there is no name, and nothing needs freeing.
        if (ptr == IntPtr.Zero) return null;
        try
        {
            var str = Marshal.PtrToStringUTF8(ptr);
            // An empty name is also reported as null, so callers only need to handle one "no name"
            // case.
            return string.IsNullOrEmpty(str) ? null : str;
        }
        finally
        {
            // Freed only after the UTF-8 decode has produced a managed string.
            NativeHost.FreeString(ptr);
        }
    }

    // Drain plugin keyswitches into a managed list, up to 128 entries.
    public IReadOnlyList<Tortarix.Sequencer.Midi.PluginKeyswitch> GetPluginKeyswitches(int nativeTrackId)
    {
        // The capacity of 128 is passed to native code, and the returned count is clamped to it,
        // so a larger count can never index past this buffer.
        var buf = new Tortarix.Native.PluginKeyswitchNative[128];
        int count;
        try
        {
            count = Math.Min(NativeHost.GetPluginKeyswitches(nativeTrackId, buf, 128), 128);
        }
        catch (EntryPointNotFoundException)
        {
            // Older native DLL without this entry point
            Logger.Debug($"[NativeHost] GetPluginKeyswitches trackId={nativeTrackId} — entry point missing");
            return Array.Empty<Tortarix.Sequencer.Midi.PluginKeyswitch>();
        }
        Logger.Info($"[NativeHost] GetPluginKeyswitches trackId={nativeTrackId} returned count={count} (capacity=128)");
        // A zero or negative count gives an empty list.
        if (count <= 0) return Array.Empty<Tortarix.Sequencer.Midi.PluginKeyswitch>();
        var list = new Tortarix.Sequencer.Midi.PluginKeyswitch[count];
        for (int i = 0; i < count; i++) {
            // Passing by ref avoids copying each native struct, which holds its title bytes
            // inline.
            list[i] = ReadEntry(ref buf[i]);
            Logger.Info($"[NativeHost]   [{i}] title='{list[i].Title}' note={list[i].Note}");
        }
        return list;
    }

    private static unsafe Tortarix.Sequencer.Midi.PluginKeyswitch ReadEntry(ref Tortarix.Native.PluginKeyswitchNative entry)
    {
        // The scan stops at the first zero byte or after 128 bytes, whichever comes first. For
        // example, the bytes 'P','a','d',0 give n=3 and decode to "Pad".
        fixed (byte* titlePtr = &entry.Title[0])
        {
            int n = 0;
            while (n < 128 && titlePtr[n] != 0) n++;
            return new Tortarix.Sequencer.Midi.PluginKeyswitch(
                System.Text.Encoding.UTF8.GetString(titlePtr, n),
                entry.Note
            );
        }
    }

    public IntPtr ScanPlugins(string blocklist)
    {
        // The native pointer is returned as is. Nothing is copied or freed here, unlike the string
        // getters below.
        return NativeHost.ScanPlugins(blocklist);
    }

    public IntPtr ScanPluginDirectory(string directoryPath, string blocklist)
    {
        return NativeHost.ScanPluginDirectory(directoryPath, blocklist);
    }

    public void FreeString(IntPtr ptr)
    {
        NativeHost.FreeString(ptr);
    }

    public void SetTempo(double bpm)
    {
        NativeHost.SetTempo(bpm);
    }

    public int CreateSynth(string synthName) => NativeHost.CreateSynth(synthName);

    public void DestroySynth(int trackId) => NativeHost.DestroySynth(trackId);

    public void SetDrumParam(int nativeTrackId, int drumSlot, int paramId, float value) => NativeHost.SetDrumParam(nativeTrackId, drumSlot, paramId, value);

    public int RegisterKiwiSynth(IntPtr kwEngine) => NativeHost.RegisterKiwiSynth(kwEngine);

    public void UnregisterKiwiSynth(int trackId) => NativeHost.UnregisterKiwiSynth(trackId);

    public int RegisterKiwipulse(IntPtr kpEngine, IntPtr processFn, IntPtr transport, int playheadOffset)
        => NativeHost.RegisterKiwipulse(kpEngine, processFn, transport, playheadOffset);
    public void UnregisterKiwipulse(int trackId) => NativeHost.UnregisterKiwipulse(trackId);
    public long GetKiwipulseFrameClock() => NativeHost.GetKiwipulseFrameClock();

    public void SetEffectParam(int trackId, int paramEncoded, float value) => NativeHost.SetEffectParam(trackId, paramEncoded, value);

    public float GetEffectParam(int trackId, int paramEncoded) => NativeHost.GetEffectParam(trackId, paramEncoded);

    /// <summary>
    /// A null order is sent with length 0 instead of throwing.
    /// </summary>
    public void SetEffectOrder(int nativeTrackId, int[] order) => NativeHost.SetEffectOrder(nativeTrackId, order, order?.Length ?? 0);

    public void SetMasterEffectParam(int paramEncoded, float value) => NativeHost.SetMasterEffectParam(paramEncoded, value);

    public float GetMasterEffectParam(int paramEncoded) => NativeHost.GetMasterEffectParam(paramEncoded);

    public void SetMasterEffectOrder(int[] order) => NativeHost.SetMasterEffectOrder(order, order?.Length ?? 0);

    public void SetSidechainSource(int consumerNativeTrackId, int sourceNativeTrackId) => NativeHost.SetSidechainSource(consumerNativeTrackId, sourceNativeTrackId);

    public void SetMasterSidechainSource(int sourceNativeTrackId) => NativeHost.SetMasterSidechainSource(sourceNativeTrackId);

    public void TriggerSidekick(int nativeTrackId) => NativeHost.TriggerSidekick(nativeTrackId);

    public void SetTrackGain(int nativeTrackId, float gain) => NativeHost.SetTrackGain(nativeTrackId, gain);

    public void SetTrackPan(int nativeTrackId, float pan)
    {
        // Pan shares the metering latch. A missing pan entry point stops the metering calls too,
        // and a missing metering entry point stops pan.
        if (_meteringBridgeMissing) return;
        try { NativeHost.SetTrackPan(nativeTrackId, pan); }
        catch (EntryPointNotFoundException) { _meteringBridgeMissing = true; }
    }

    public void SetMeteringEnabled(bool enabled)
    {
        if (_meteringBridgeMissing) return;
        try { NativeHost.SetMeteringEnabled(enabled ? 1 : 0); }
        catch (EntryPointNotFoundException) { _meteringBridgeMissing = true; }
    }

    public bool GetTrackMeter(int nativeTrackId, out ChannelMeter meter)
    {
        // Assigned first so that every early return leaves meter at its default.
        meter = default;
        if (_meteringBridgeMissing) return false;
        try
        {
            var ok = NativeHost.GetTrackMeter(nativeTrackId, out var sm) == 1;
            // The meter is built from the native struct whether or not native code returned 1.
            // Only the return value reports success.
            meter = new ChannelMeter(sm.PeakL, sm.PeakR, sm.RmsL, sm.RmsR);
            return ok;
        }
        catch (EntryPointNotFoundException) { _meteringBridgeMissing = true; return false; }
    }

    public ChannelMeter GetMasterMeter()
    {
        if (_meteringBridgeMissing) return default;
        try
        {
            NativeHost.GetMasterMeter(out var sm);
            return new ChannelMeter(sm.PeakL, sm.PeakR, sm.RmsL, sm.RmsR);
        }
        catch (EntryPointNotFoundException) { _meteringBridgeMissing = true; return default; }
    }

    public int GetTrackSpectrum(int nativeTrackId, float[] outBins)
    {
        // An empty bin array returns 0 without a native call. Otherwise the array length is the
        // capacity native code may fill.
        if (_meteringBridgeMissing || outBins.Length == 0) return 0;
        try { return NativeHost.GetTrackSpectrum(nativeTrackId, outBins, outBins.Length); }
        catch (EntryPointNotFoundException) { _meteringBridgeMissing = true; return 0; }
    }

    public void GetMasterSpectrum(float[] outBins)
    {
        // Same guards as GetTrackSpectrum, but no count is returned.
        if (_meteringBridgeMissing || outBins.Length == 0) return;
        try { NativeHost.GetMasterSpectrum(outBins, outBins.Length); }
        catch (EntryPointNotFoundException) { _meteringBridgeMissing = true; }
    }

    public void SetCaptureEnabled(bool enabled)
    {
        if (_generatedMidiBridgeMissing) return;
        try { NativeHost.SetGeneratedMidiCaptureEnabled(enabled ? 1 : 0); }
        catch (EntryPointNotFoundException) { _generatedMidiBridgeMissing = true; }
    }

    public int Drain(KiwiSynth.GeneratedMidiNote[] buffer)
    {
        if (_generatedMidiBridgeMissing || buffer.Length == 0) return 0;

        // For example, calls with 64 and then 32 keep the 64-slot array. Only 32 is passed as
        // capacity, so only the first 32 slots are written.
        if (_generatedMidiScratch == null || _generatedMidiScratch.Length < buffer.Length)
            _generatedMidiScratch = new NativeGeneratedMidi[buffer.Length];

        int count;
        try
        {
            // Clamped to buffer.Length because the scratch array may be longer than the caller's
            // buffer, and a larger native count must not overrun it.
            count = Math.Min(NativeHost.DrainGeneratedMidi(_generatedMidiScratch, buffer.Length), buffer.Length);
        }
        catch (EntryPointNotFoundException)
        {
            _generatedMidiBridgeMissing = true;
            return 0;
        }

        for (int i = 0; i < count; i++)
        {
            NativeGeneratedMidi raw = _generatedMidiScratch[i];
            // Any nonzero IsNoteOn counts as a note-on.
            buffer[i] = new KiwiSynth.GeneratedMidiNote(raw.TrackId, raw.IsNoteOn != 0, raw.Note, raw.Velocity);
        }

        return count;
    }

    public int LoadSample(string path) => NativeHost.LoadSample(path);

    public void PlaySample(int trackId, int sampleId, int midiNote, ref SampleMix mix, ref SampleEnvelope envelope, ref SampleLoop loop, ref SampleFilter filter, ref SampleEq eq)
        => NativeHost.PlaySample(trackId, sampleId, midiNote, ref mix, ref envelope, ref loop, ref filter, ref eq);

    public void StopSample(int trackId, int sampleId, int midiNote, float fadeSeconds = 0f)
        => NativeHost.StopSample(trackId, sampleId, midiNote, fadeSeconds);

    public void StopAllSamples() => NativeHost.StopAllSamples();

    public void SetSampleExpression(int trackId, float gain) => NativeHost.SetSampleExpression(trackId, gain);

    public void SetSamplePitchBend(int trackId, float factor) => NativeHost.SetSamplePitchBend(trackId, factor);

    public int LoadClip(string path) => NativeHost.LoadClip(path);

    public void PlayClip(int trackId, int clipId, int offsetFrames, ref ClipPlayParams p)
        => NativeHost.PlayClip(trackId, clipId, offsetFrames, ref p);

    public void StopClip(int trackId, int clipId, float fadeMs, int curve)
        => NativeHost.StopClip(trackId, clipId, fadeMs, curve);

    public void StopAllClips() => NativeHost.StopAllClips();

    public event Action<int, float, bool>? MidiInputReceived;
    public event Action<byte, byte>? MidiCCReceived;

    public string[] GetMidiInputDevices()
    {
        var ptr = NativeHost.GetMidiInputDevices();
        // A null pointer means there are no devices. Nothing is freed in that case.
        if (ptr == IntPtr.Zero) return [];
        try
        {
            var str = Marshal.PtrToStringUTF8(ptr) ?? "";
            // Device names arrive as one semicolon-separated string. For example, "A;B" gives
            // ["A","B"]. An empty string returns [] instead of the [""] that Split would give.
            return str.Length == 0 ? [] : str.Split(';');
        }
        finally
        {
            NativeHost.FreeString(ptr);
        }
    }

    public bool OpenMidiInput(int deviceIndex)
    {
        // Fresh delegates are created on every open and overwrite the previous ones. Both lambdas
        // ignore the user-data argument.
        _midiCallback = (note, velocity, isNoteOn, userData) =>
            MidiInputReceived?.Invoke(note, velocity, isNoteOn != 0);

        _midiCCCallback = (controller, value, userData) =>
            MidiCCReceived?.Invoke((byte)controller, (byte)value);

        // The trailing 0 is the user-data value handed back to the callbacks.
        var ok = NativeHost.OpenMidiInput(deviceIndex, _midiCallback, 0) == 1;
        if (ok)
            NativeHost.SetMidiCCCallback(_midiCCCallback, 0);
        return ok;
    }

    public void CloseMidiInput()
    {
        // The native input is closed before the delegates are released, so native code is not left
        // calling delegates that are no longer referenced.
        NativeHost.CloseMidiInput();
        _midiCallback = null;
        _midiCCCallback = null;
    }

    public bool BeginOfflineRender(double sampleRate, int blockSize)
    {
        return NativeHost.BeginOfflineRender(sampleRate, blockSize) == 1;
    }

    public unsafe bool RenderBlock(IntPtr outputL, IntPtr outputR, int numSamples)
    {
        // The pointers go straight through as float* buffers. No length check is made here.
        return NativeHost.RenderBlock((float*)outputL, (float*)outputR, numSamples) == 1;
    }

    public string[] GetOutputDevices()
    {
        var ptr = NativeHost.GetOutputDevices();
        if (ptr == IntPtr.Zero) return [];
        try
        {
            var str = Marshal.PtrToStringUTF8(ptr) ?? "";
            // Split the same way as the MIDI device list.
            return str.Length == 0 ? [] : str.Split(';');
        }
        finally
        {
            NativeHost.FreeString(ptr);
        }
    }

    public string GetCurrentOutputDevice()
    {
        var ptr = NativeHost.GetCurrentOutputDevice();
        // A null pointer gives an empty name instead of null, matching the non-nullable return
        // type.
        if (ptr == IntPtr.Zero) return "";
        try
        {
            return Marshal.PtrToStringUTF8(ptr) ?? "";
        }
        finally
        {
            NativeHost.FreeString(ptr);
        }
    }

    public bool SetOutputDevice(string deviceName)
    {
        return NativeHost.SetOutputDevice(deviceName) == 1;
    }

    public void RestartAudioDevice()
    {
        // A missing entry point is logged as a warning and not thrown.
        try { NativeHost.RestartAudioDevice(); }
        catch (EntryPointNotFoundException) { Logger.Warn("[NativeHost] RestartAudioDevice entry point missing — audio won't auto-recover after sleep"); }
    }

    public void EndOfflineRender()
    {
        // Pairs with BeginOfflineRender to close an offline render session.
        NativeHost.EndOfflineRender();
    }
}
