/*
 * Wraps a native voice engine handle behind IVoiceEngine. The constructor creates the handle and
 * converts the engine's capability bits once. Every later call passes the raw handle to
 * NativeVokiwi and routes the returned status through Check, which throws VoiceEngineException
 * with the engine's own error text attached. Notes cross the boundary through VoiceNoteMarshal,
 * which converts between ticks and beats. Voice stacks are flattened into one shared curve-point
 * buffer, indexed by per-voice offsets and counts, in whichever of the two struct layouts the
 * capabilities allow.
 */
using Tortarix.Native;
using Tortarix.Sequencer.Model;

namespace Tortarix.Audio.Voice;

/// <summary>
/// The production voice engine — drives <c>vokiwi</c> through its P/Invoke bindings.
/// </summary>
internal sealed partial class NativeVoiceEngine : IVoiceEngine
{
    private readonly VoiceEngineHandle _handle;

    /// <summary>
    /// If the capability read fails, Check throws out of the constructor; VoiceEngineFactory's
    /// probe and Create catch that and fall back to the stub.
    /// </summary>
    public NativeVoiceEngine()
    {
        _handle = VoiceEngineHandle.Create();
        Check(NativeVokiwi.GetCapabilities(Ptr, out var flags), "read the engine's capabilities");

        var capabilities = VoiceCapabilities.None;
        // Each native bit maps to one flag, and bits above 8 are ignored. For example, flags = 10
        // (binary 1010) yields MultiChannel | VoiceParams.
        if ((flags & 1u) != 0) capabilities |= VoiceCapabilities.RangeRender;
        if ((flags & 2u) != 0) capabilities |= VoiceCapabilities.MultiChannel;
        if ((flags & 4u) != 0) capabilities |= VoiceCapabilities.VocalDesign;
        if ((flags & 8u) != 0) capabilities |= VoiceCapabilities.VoiceParams;
        Capabilities = capabilities;
    }

    /// <summary>
    /// Every native call reads the raw handle value through this property at the moment of the
    /// call.
    /// </summary>
    private nint Ptr => _handle.DangerousGetHandle();

    public VoiceCapabilities Capabilities { get; }
    /// <summary>
    /// Nothing is cached, so each read makes a native call and throws if that call fails.
    /// </summary>
    public uint NoteGeneration { get { Check(NativeVokiwi.GetNoteGeneration(Ptr, out var g), "read the note generation"); return g; } }

    public void SetTake(ReadOnlySpan<float> samples, double sampleRate)
    {
        unsafe
        {
            // Pinning keeps the span's memory still while native code reads it, and the pointer is
            // valid only inside this block. An empty span pins to a null pointer with a length of
            // 0.
            fixed (float* pinned = samples)
            {
                Check(NativeVokiwi.SetTake(Ptr, pinned, samples.Length, sampleRate), "load the take");
            }
        }
    }

    public void SetTempo(double bpm) => Check(NativeVokiwi.SetTempo(Ptr, bpm), "set the tempo");

    public void SetParams(VoiceRenderParams parameters)
    {
        // StructSize passes the marshalled size of VkParams to the native side, and a null KeyRoot
        // is sent as -1.
        var native = new VkParams
        {
            StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<VkParams>(),
            TargetMode = (int)parameters.TargetMode,
            ScaleType = (int)parameters.ScaleType,
            KeyRoot = parameters.KeyRoot ?? -1,
            Transpose = parameters.Transpose,
            AutotuneOn = parameters.AutotuneOn ? 1 : 0,
            Correction = parameters.Correction,
            MaxPullSemis = parameters.MaxPullSemitones,
            VibratoRetain = parameters.VibratoRetain,
            CorrectionSpeedMs = parameters.CorrectionSpeedMs,
        };
        Check(NativeVokiwi.SetParams(Ptr, in native), "apply the correction settings");
    }

    public IReadOnlyList<VoiceNote> Analyze()
    {
        Check(NativeVokiwi.Analyze(Ptr), "transcribe the take");

        // The first call, with no buffer, only asks for the count; a zero or negative count
        // returns an empty list without a second call.
        Check(NativeVokiwi.GetNotes(Ptr, null, 0, out var count), "count the transcribed notes");
        if (count <= 0) return Array.Empty<VoiceNote>();

        var buffer = new VkNote[count];
        Check(NativeVokiwi.GetNotes(Ptr, buffer, count, out var written), "read the transcribed notes");
        // Only the written entries are converted, so if fewer than count come back, the trailing
        // default entries are dropped.
        return VoiceNoteMarshal.FromNative(buffer, written);
    }

    public void SetNotes(IReadOnlyList<VoiceNote> notes)
    {
        // Ticks become beats here; for example, StartTick 720 becomes StartBeat 1.5.
        VkNote[] buffer = VoiceNoteMarshal.ToNative(notes);
        Check(NativeVokiwi.SetNotes(Ptr, buffer, buffer.Length), "set the correction target");
    }

    public void SetNoteCorrection(int index, float weight)
        => Check(NativeVokiwi.SetNoteCorrection(Ptr, index, weight), $"set the correction weight on note {index}");

    public void SetVoices(IReadOnlyList<VoiceLayer> voices)
    {
        // An empty list clears the stack before any capability check, so clearing works on every
        // build.
        if (voices.Count == 0)
        {
            Check(NativeVokiwi.SetVoices(Ptr, null, 0, null, 0), "clear the voice stack");
            return;
        }

        // Refuse, rather than drop, any voice feature this build of the engine cannot honour.
        if (!Capabilities.HasFlag(VoiceCapabilities.VocalDesign))
        {
            throw new VoiceEngineException("This build of the voice engine cannot render a voice stack (harmony, formant morph, vocoder).");
        }

        // Engines that report per-voice parameters take the wide layout, which carries level, detune,
        // and carrier settings; the others only accept the original layout.
        if (Capabilities.HasFlag(VoiceCapabilities.VoiceParams))
        {
            SetVoicesWide(voices);
            return;
        }

        // The original layout has no room for the wide-only settings, so any voice that uses them is
        // refused. Every voice's formant curve then goes into one flat buffer, recording where each
        // voice's section starts.
        foreach (VoiceLayer v in voices)
        {
            // Any level point, any nonzero detune, noise mix, envelope, band count or band Q, or
            // any carrier other than Saw triggers the refusal.
            if (v.Level.Count > 0 || v.DetuneCents != 0f || v.CarrierNoiseMix != 0f || v.EnvelopeMs != 0f
                || v.BandCount != 0 || v.BandQ != 0f || v.Carrier != VoiceCarrier.Saw)
            {
                throw new VoiceEngineException("This build of the voice engine cannot render level curves, detune, or vocoder settings.");
            }
        }

        var spans = new List<VkCurvePoint>();
        var native = new VkVoice[voices.Count];
        for (int i = 0; i < voices.Count; i++)
        {
            VoiceLayer v = voices[i];
            // start is this voice's offset into the shared buffer. For example, voice 0 with 3
            // formant points gets offset 0 and count 3, and voice 1 with 2 points then gets offset
            // 3 and count 2.
            int start = spans.Count;
            AppendFormant(spans, v);
            native[i] = new VkVoice
            {
                Base = (int)ToNativeBase(v.Base),
                IntervalSemis = v.IntervalSemitones,
                CorrectionWeight = v.CorrectionWeight,
                Smoothness = v.Smoothness,
                GainDb = v.GainDb,
                Pan = v.Pan,
                Engine = (int)ToNativeTimbre(v.Timbre),
                FormantOffset = start,
                FormantCount = v.Formant.Count,
                Reserved = 0,
            };
        }

        // With no curve points at all, null is passed together with a count of 0.
        VkCurvePoint[]? curves = spans.Count > 0 ? spans.ToArray() : null;
        Check(NativeVokiwi.SetVoices(Ptr, native, native.Length, curves, spans.Count), "install the voice stack");
    }

    /// <summary>
    /// Installs voices through the v2 layout, which carries each layer's level automation, detune,
    /// and vocoder carrier.
    /// </summary>
    private void SetVoicesWide(IReadOnlyList<VoiceLayer> voices)
    {
        var spans = new List<VkCurvePoint>();
        var native = new VkVoice2[voices.Count];
        for (int i = 0; i < voices.Count; i++)
        {
            VoiceLayer v = voices[i];
            // Each voice writes its formant section and then its gain section back to back. For
            // example, voice 0 with 2 formant points and 1 level point has formant offset 0, gain
            // offset 2 and gain count 1, so voice 1 starts at 3.
            int formatStart = spans.Count;
            AppendFormant(spans, v);
            int gainStart = spans.Count;
            foreach (VoiceGainPoint p in v.Level)
            {
                spans.Add(new VkCurvePoint { TimeSec = p.TimeSeconds, Value = p.Level });
            }

            native[i] = new VkVoice2
            {
                Base = (int)ToNativeBase(v.Base),
                IntervalSemis = v.IntervalSemitones,
                CorrectionWeight = v.CorrectionWeight,
                Smoothness = v.Smoothness,
                GainDb = v.GainDb,
                Pan = v.Pan,
                Engine = (int)ToNativeTimbre(v.Timbre),
                FormantOffset = formatStart,
                FormantCount = v.Formant.Count,
                Reserved = 0,
                GainOffset = gainStart,
                GainCount = v.Level.Count,
                DetuneCents = v.DetuneCents,
                CarrierWave = (int)ToNativeCarrier(v.Carrier),
                CarrierNoiseMix = v.CarrierNoiseMix,
                EnvelopeMs = v.EnvelopeMs,
                BandCount = v.BandCount,
                BandQ = v.BandQ,
                Reserved2 = 0,
            };
        }

        VkCurvePoint[]? curves = spans.Count > 0 ? spans.ToArray() : null;
        // The element size of VkVoice2 is passed along with the array.
        Check(
            NativeVokiwi.SetVoices2(
                Ptr,
                native,
                native.Length,
                (uint)System.Runtime.InteropServices.Marshal.SizeOf<VkVoice2>(),
                curves,
                spans.Count),
            "install the voice stack");
    }

    private static void AppendFormant(List<VkCurvePoint> points, VoiceLayer voice)
    {
        foreach (VoiceFormantPoint p in voice.Formant)
        {
            points.Add(new VkCurvePoint { TimeSec = p.TimeSeconds, Value = p.Semitones });
        }
    }

    /// <summary>
    /// Any value not listed falls back to Saw, as the two mappings below fall back to Sung and
    /// PsolaNatural.
    /// </summary>
    private static VkCarrierWave ToNativeCarrier(VoiceCarrier source) => source switch
    {
        VoiceCarrier.Saw => VkCarrierWave.Saw,
        VoiceCarrier.Pulse => VkCarrierWave.Pulse,
        VoiceCarrier.Noise => VkCarrierWave.Noise,
        _ => VkCarrierWave.Saw,
    };

    private static VkTargetBase ToNativeBase(VoiceBase source) => source switch
    {
        VoiceBase.Sung => VkTargetBase.Sung,
        VoiceBase.Melody => VkTargetBase.Melody,
        VoiceBase.Auto => VkTargetBase.Auto,
        _ => VkTargetBase.Sung,
    };

    private static VkTimbreEngine ToNativeTimbre(VoiceTimbre source) => source switch
    {
        VoiceTimbre.Natural => VkTimbreEngine.PsolaNatural,
        VoiceTimbre.Vocoder => VkTimbreEngine.Vocoder,
        _ => VkTimbreEngine.PsolaNatural,
    };

    public VoiceRender? Render()
    {
        var result = NativeVokiwi.Render(Ptr, 0.0, -1.0);
        // A cancelled render returns null instead of throwing, which matches the nullable contract
        // and the stub's CancelNextRender behaviour.
        if (result == VkResult.Cancelled) return null;
        Check(result, "render the corrected voice");

        Check(NativeVokiwi.GetRenderInfo(Ptr, out var frames, out var channels, out var sampleRate), "read the render's shape");

        // ReadChannel is called once per channel for frames frames, building one array per channel
        // in channel order.
        var rendered = new List<float[]>(channels);
        for (int c = 0; c < channels; c++) rendered.Add(ReadChannel(c, frames));

        return new VoiceRender { Channels = rendered, SampleRate = sampleRate };
    }

    public void Cancel()
    {
        // Cancel is skipped on an invalid or closed handle, so calling it after Dispose makes no
        // native call.
        if (!_handle.IsInvalid && !_handle.IsClosed) NativeVokiwi.Cancel(Ptr);
    }

    /// <summary>
    /// Disposing closes the handle; Cancel checks IsClosed first, so calling it afterwards is
    /// harmless.
    /// </summary>
    public void Dispose() => _handle.Dispose();

    /// <summary>Turns a non-OK native status into an exception, folding in whatever last-error text the
    /// engine recorded for it.</summary>
    private void Check(VkResult result, string what)
    {
        if (result == VkResult.Ok) return;
        // When LastError returns the empty string, TrimEnd removes the trailing space; for
        // example, "Could not load the take (X). " becomes "Could not load the take (X).".
        throw new VoiceEngineException($"Could not {what} ({result}). {LastError()}".TrimEnd());
    }

    /// <summary>The human-readable record of the engine's last failure, or the empty string when it
    /// recorded none.</summary>
    private string LastError()
    {
        // This is the same two-call pattern as reading notes. Any failed or empty query yields "",
        // so Check can still build its message.
        if (NativeVokiwi.GetLastError(Ptr, null, 0, out var needed) != VkResult.Ok || needed <= 0) return "";

        var buffer = new byte[needed];
        if (NativeVokiwi.GetLastError(Ptr, buffer, needed, out var written) != VkResult.Ok) return "";

        // Math.Min stops the decode from going past the buffer if written is larger than the size
        // that was allocated.
        return System.Text.Encoding.UTF8.GetString(buffer, 0, Math.Min(written, buffer.Length));
    }
}
