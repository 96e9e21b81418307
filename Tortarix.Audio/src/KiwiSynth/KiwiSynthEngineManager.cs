/*
 * Wraps the native KiwiSynth library for the audio layer. It probes once whether the library and
 * the host bridge can be called, then builds and caches the instrument list that presets are
 * loaded from. It keeps per-track native engines and editor views in two dictionaries, keyed by
 * the id the native host returns on registration. Every per-track method looks the engine up by
 * that id and does nothing, or returns a neutral value, when none exists. Editors are torn down
 * and rebuilt around a captured state blob so the engine's patch survives reopening. Dispose, also
 * reached from the finalizer, destroys editors before engines and frees the instrument list last.
 */
namespace Tortarix.Audio.KiwiSynth;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Tortarix.Audio.Vst3;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Native;

public sealed class KiwiSynthEngineManager : Tortarix.Core.Instruments.IKiwiSynthInstrumentSource, System.IDisposable
{
    /// <summary>
    /// Id of the blank-patch entry, which is listed without a preset index of its own.
    /// </summary>
    public const string NewSynthId = "synth:kiwisynth:init";

    private readonly INativeHost _nativeHost;
    /// <summary>
    /// View handles of open editors, keyed by engine id; an entry exists only while its view is
    /// alive.
    /// </summary>
    private readonly Dictionary<int, nint> _editors = [];
    /// <summary>
    /// Native engine handles keyed by the id RegisterKiwiSynth returned in CreateEngine.
    /// </summary>
    private readonly Dictionary<int, nint> _engines = [];
    /// <summary>
    /// Maps derived instrument ids to their position in _instrumentList; GetInstruments fills it
    /// and LoadPreset depends on it.
    /// </summary>
    private readonly Dictionary<string, int> _presetIndex = [];
    private readonly Dictionary<string, string> _presetNames = [];

    /// <summary>
    /// Built on the first GetInstruments call that finds the library available, then returned as
    /// is.
    /// </summary>
    private List<InstrumentInfo>? _instrumentCache;
    /// <summary>
    /// Native list handle. It is zero until GetInstruments creates it, or when creation fails, and
    /// it is passed to LoadPreset and EditorCreate.
    /// </summary>
    private nint _instrumentList;
    private double _currentBpm = 120.0;
    /// <summary>
    /// Lazy cache for the "midi_out" parameter index: the sentinel marks it as not yet looked up,
    /// and a negative result means no such parameter.
    /// </summary>
    private int _midiOutParamIndex = UnresolvedParamIndex;
    private const int UnresolvedParamIndex = int.MinValue;
    private bool _disposed;

    public KiwiSynthEngineManager(INativeHost nativeHost)
    {
        _nativeHost = nativeHost;
        // Evaluated once; && skips the bridge probe when the DLL probe fails.
        Available = ProbeKiwiSynthDll() && ProbeBridge(nativeHost);
    }

    public bool Available { get; }

    public void Dispose()
    {
        // The guard makes repeated calls a no-op.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Editor views are destroyed first, before the engines they were created for.
        foreach (nint view in _editors.Values)
        {
            NativeKiwiSynth.EditorDestroy(view);
        }

        _editors.Clear();
        // Global editor shutdown runs only when the probes succeeded.
        if (Available)
        {
            NativeKiwiSynth.EditorShutdown();
        }

        // Each engine is unregistered from the native host before its handle is destroyed, the
        // same order DestroyEngine uses.
        foreach ((int trackId, nint engine) in _engines)
        {
            _nativeHost.UnregisterKiwiSynth(trackId);
            NativeKiwiSynth.EngineDestroy(engine);
        }

        _engines.Clear();

        // _instrumentCache holds plain managed data only (InstrumentInfo strings),
        // but drop it so nothing references stale state after shutdown.
        _instrumentCache = null;
        // Zero means no list was ever created, so there is nothing to free.
        if (_instrumentList != 0)
        {
            NativeKiwiSynth.InstrumentListDestroy(_instrumentList);
            _instrumentList = 0;
        }

        GC.SuppressFinalize(this);
    }

    public IReadOnlyList<InstrumentInfo> GetInstruments()
    {
        // Once built, the cache is returned even when it holds only the blank entry because list
        // creation failed, so creation is not retried.
        if (_instrumentCache is not null)
        {
            return _instrumentCache;
        }

        // Without the library only an empty list is returned and nothing is cached.
        if (!Available)
        {
            return [];
        }

        _instrumentCache = [
            new InstrumentInfo(
    NewSynthId,
                "KiwiSynth — New synth",
                InstrumentFormatType.Synth,
                string.Empty,
                GeneralMidiFamily.SynthLead,
                "Tortarix",
                "Synth",
                string.Empty,
                Tier.Free,
                string.Empty,
                "Blank KiwiSynth — start from scratch",
                StarterKit: false,
                Tags: ["synth"]),
        ];

        // Prefer loading .sfz presets from disk so the library can grow
        // without rebuilding KiwiSynth. The directory ships at
        // kiwisynth/ under the app base (populated by the Content copy).
        string sfzDir = Path.Combine(AppContext.BaseDirectory, "kiwisynth");
        // When the folder is missing, the factory presets are loaded instead and nothing is
        // appended after them.
        bool useSfz = Directory.Exists(sfzDir);

        _instrumentList = useSfz
            ? NativeKiwiSynth.InstrumentListCreateFromDirectory(sfzDir)
            : NativeKiwiSynth.InstrumentListCreateFromFactory();

        // A failed list still leaves the blank entry cached.
        if (_instrumentList == 0)
        {
            return _instrumentCache;
        }

        if (useSfz)
        {
            // Preserve the legacy factory presets so they remain
            // loadable by existing saved projects.
            NativeKiwiSynth.InstrumentListAddFactory(_instrumentList);
        }

        // Indices here are positions in _instrumentList; each one is stored in _presetIndex so
        // LoadPreset can hand it back to InstrumentLoad.
        int count = NativeKiwiSynth.InstrumentListCount(_instrumentList);
        for (int i = 0; i < count; i++)
        {
            nint ptr = NativeKiwiSynth.InstrumentListInfo(_instrumentList, i);
            // A null info pointer skips that index, so no instrument id maps to it.
            if (ptr == 0)
            {
                continue;
            }

            KwInstrumentInfoNative info = Marshal.PtrToStructure<KwInstrumentInfoNative>(ptr);
            // A null name falls back to its index, e.g. "Preset 3"; a null category falls back to
            // "Synth".
            string name = Marshal.PtrToStringUTF8(info.Name) ?? "Preset " + i;
            string kiwiCategory = Marshal.PtrToStringUTF8(info.Category) ?? "Synth";
            // Ids are the lowercased name with spaces turned into hyphens, e.g. "Warm Pad" becomes
            // "synth:kiwisynth:warm-pad".
            string id = "synth:kiwisynth:" + name.ToLowerInvariant().Replace(' ', '-');

            var keywords = new List<string> { "synth" };
            // Tags is a native array of NumTags string pointers, read one pointer-size slot at a
            // time (slot 2 sits at byte 16 in a 64-bit process); null entries are skipped, and
            // "synth" is always the first keyword.
            for (int t = 0; t < info.NumTags; t++)
            {
                IntPtr tagPtr = Marshal.ReadIntPtr(info.Tags, t * IntPtr.Size);
                string? tag = Marshal.PtrToStringUTF8(tagPtr);
                if (tag is not null)
                {
                    keywords.Add(tag);
                }
            }

            _presetIndex[id] = i;
            _presetNames[id] = name;
            // The category text is kept as is for display and is also mapped to a General MIDI
            // family through MapCategory.
            _instrumentCache.Add(new InstrumentInfo(
                id,
                "KiwiSynth — " + name,
                InstrumentFormatType.Synth,
                string.Empty,
                MapCategory(kiwiCategory),
                "Tortarix",
                kiwiCategory,
                string.Empty,
                Tier.Free,
                string.Empty,
                "KiwiSynth " + name,
                StarterKit: false,
                Tags: keywords.ToArray()));
        }

        return _instrumentCache;
    }

    // Snapshot of a track engine's current patch as JSON text.
    public string? CaptureInstrumentJson(int trackId, string name, string? category = null)
    {
        if (!_engines.TryGetValue(trackId, out nint engine))
        {
            return null;
        }

        // A nonzero return code or a null buffer yields null.
        if (NativeKiwiSynth.PresetCaptureJson(engine, name, category, out nint ptr, out nuint len) != 0
            || ptr == 0)
        {
            return null;
        }

        // The native buffer is copied into a managed string and then released with Free in
        // finally, even if the copy throws.
        try
        {
            return Marshal.PtrToStringUTF8(ptr);
        }
        finally
        {
            NativeKiwiSynth.Free(ptr);
        }
    }

    // Engine lifecycle

    public int CreateEngine()
    {
        if (!Available)
        {
            return -1;
        }

        // Every failure path returns -1, so callers must test for a negative id.
        nint handle = NativeKiwiSynth.EngineCreate();
        if (handle == 0)
        {
            return -1;
        }

        // The id the native host assigns becomes the key for all later per-track calls. An id of
        // zero or less counts as refusal, and the fresh engine is destroyed so it does not leak.
        int id = _nativeHost.RegisterKiwiSynth(handle);
        if (id <= 0)
        {
            NativeKiwiSynth.EngineDestroy(handle);
            return -1;
        }

        _engines[id] = handle;
        return id;
    }

    /// <summary>
    /// Tears down the visible editor without destroying the engine, returning the
    /// last-known state so a displaced page can be reopened in place (see
    /// IVstHostService.DestroyEditorAndCaptureState).
    /// </summary>
    public byte[]? DestroyEditorAndCaptureState(int trackId)
    {
        // Nothing is captured when no editor is open for the track; the engine itself is left
        // alone either way.
        if (!_editors.Remove(trackId, out nint view))
        {
            return null;
        }

        // State is read while the view still exists, then written back to the engine after the
        // view is gone.
        byte[]? captured = GetState(trackId);
        NativeKiwiSynth.EditorDestroy(view);
        if (captured is not null)
        {
            SetState(trackId, captured);
        }

        return captured;
    }

    public void DestroyEngine(int trackId)
    {
        // The editor view goes first so no view outlives its engine.
        DestroyEditor(trackId);
        if (!_engines.Remove(trackId, out nint engine))
        {
            return;
        }

        // An unknown id has already returned above, so unregistering and destroying happen only
        // for a tracked engine.
        _nativeHost.UnregisterKiwiSynth(trackId);
        NativeKiwiSynth.EngineDestroy(engine);
    }

    public float GetParam(int trackId, int paramIndex)
    {
        // Unknown tracks read as 0, which cannot be told apart from a parameter whose value is 0.
        return _engines.TryGetValue(trackId, out nint engine) ? NativeKiwiSynth.ParamGet(engine, paramIndex) : 0f;
    }

    public int GetParamCount()
    {
        return Available ? NativeKiwiSynth.ParamCount() : 0;
    }

    public KiwiSynthParamInfo? GetParamInfo(int paramIndex)
    {
        if (!Available)
        {
            return null;
        }

        nint ptr = NativeKiwiSynth.ParamInfo(paramIndex);
        if (ptr == 0)
        {
            return null;
        }

        // The native struct is copied into a managed record, and null strings become empty.
        KwParamInfoNative info = Marshal.PtrToStructure<KwParamInfoNative>(ptr);
        return new KiwiSynthParamInfo(
            Marshal.PtrToStringUTF8(info.StringId) ?? string.Empty,
            Marshal.PtrToStringUTF8(info.DisplayName) ?? string.Empty,
            info.MinValue,
            info.MaxValue,
            info.DefaultValue);
    }

    public byte[]? GetState(int trackId)
    {
        if (!_engines.TryGetValue(trackId, out nint engine))
        {
            return null;
        }

        // A failure code, a null buffer or a zero length all give null, so callers never receive
        // an empty array.
        if (NativeKiwiSynth.StateGet(engine, out nint ptr, out nuint len) != 0 || ptr == 0 || len == 0)
        {
            return null;
        }

        try
        {
            // The length is cast to int, and the bytes are copied before the native buffer is
            // freed in finally.
            byte[] data = new byte[(int)len];
            Marshal.Copy(ptr, data, 0, (int)len);
            return data;
        }
        finally
        {
            NativeKiwiSynth.Free(ptr);
        }
    }

    public string GetVersion()
    {
        if (!Available)
        {
            return "unavailable";
        }

        nint ptr = NativeKiwiSynth.Version();
        // Both a null pointer and a null string conversion report "unknown"; "unavailable" is kept
        // for a failed probe.
        return ptr == 0 ? "unknown" : Marshal.PtrToStringUTF8(ptr) ?? "unknown";
    }

    public int GetVoiceCount(int trackId)
    {
        return _engines.TryGetValue(trackId, out nint engine) ? NativeKiwiSynth.EngineGetVoiceCount(engine) : 0;
    }

    public string? GetPresetName(string instrumentId) =>
        _presetNames.TryGetValue(instrumentId, out string? name) ? name : null;

    public bool LoadPreset(int trackId, string instrumentId)
    {
        if (!_engines.TryGetValue(trackId, out nint engine))
        {
            return false;
        }

        // The list only exists after GetInstruments has run, so presets cannot be loaded before
        // that.
        if (_instrumentList == 0)
        {
            return false;
        }

        if (!_presetIndex.TryGetValue(instrumentId, out int index))
        {
            return false;
        }

        // A zero result code from the native loader means success.
        return NativeKiwiSynth.InstrumentLoad(engine, _instrumentList, index) == 0;
    }

    public void MidiSend(int trackId, in KwMidiEvent evt)
    {
        if (_engines.TryGetValue(trackId, out nint engine))
        {
            Logger.Debug($"[KiwiSynthEngineManager] MidiSend trackId={trackId} type={evt.Type} data1={evt.Data1} value={evt.Value} engine=0x{engine:X}");
            NativeKiwiSynth.MidiSend(engine, in evt, 1);
        }
        else
        {
            // Always log the drop path so a missing engine is visible.
            Logger.Warn($"[KiwiSynthEngineManager] MidiSend DROPPED — no engine for trackId={trackId} (type={evt.Type} data1={evt.Data1})");
        }
    }

    public void Reset(int trackId)
    {
        if (_engines.TryGetValue(trackId, out nint engine))
        {
            Logger.Debug($"[KiwiSynthEngineManager] EngineReset trackId={trackId} engine=0x{engine:X}");
            NativeKiwiSynth.EngineReset(engine);
        }
    }

    public void SetBpm(double bpm, bool isPlaying)
    {
        // The tempo is stored even with no engines so CurrentBpm reflects it; engines created
        // later are not sent it here.
        _currentBpm = bpm;
        Logger.Debug($"[KiwiSynthEngineManager] SetHostBpm bpm={bpm} isPlaying={isPlaying} engines={_engines.Count}");
        foreach (nint engine in _engines.Values)
        {
            // The playing flag crosses to native code as 1 or 0.
            NativeKiwiSynth.EngineSetHostBpm(engine, bpm, isPlaying ? 1 : 0);
        }
    }

    public double CurrentBpm => _currentBpm;

    public double GetSampleRate(int trackId)
    {
        return _engines.TryGetValue(trackId, out nint engine)
            ? NativeKiwiSynth.EngineGetSampleRate(engine)
            : 0.0;
    }

    public void SetParam(int trackId, int paramIndex, float value)
    {
        if (_engines.TryGetValue(trackId, out nint engine))
        {
            Logger.Debug($"[KiwiSynthEngineManager] SetParam trackId={trackId} paramIndex={paramIndex} value={value} engine=0x{engine:X}");
            NativeKiwiSynth.ParamSet(engine, paramIndex, value);
        }
    }

    private int MidiOutParamIndex()
    {
        // Resolved by name on first use and cached, including a -1 result when the library is
        // unavailable, so later calls skip the lookup.
        if (_midiOutParamIndex == UnresolvedParamIndex)
        {
            _midiOutParamIndex = Available ? NativeKiwiSynth.ParamFind("midi_out") : -1;
        }

        return _midiOutParamIndex;
    }

    public void SetMidiOutEnabled(int trackId, bool enabled)
    {
        if (!_engines.TryGetValue(trackId, out nint engine))
        {
            return;
        }

        int idx = MidiOutParamIndex();
        // A negative index means no "midi_out" parameter was found, so the call does nothing.
        if (idx < 0)
        {
            return;
        }

        NativeKiwiSynth.ParamSet(engine, idx, enabled ? 1f : 0f);
    }

    /// <summary>
    /// Writes 0 to the midi_out parameter of every live engine; does nothing when the parameter
    /// cannot be found.
    /// </summary>
    public void DisableAllMidiOut()
    {
        int idx = MidiOutParamIndex();
        if (idx < 0)
        {
            return;
        }

        foreach (nint engine in _engines.Values)
        {
            NativeKiwiSynth.ParamSet(engine, idx, 0f);
        }
    }

    public bool SetState(int trackId, byte[] state)
    {
        if (!_engines.TryGetValue(trackId, out nint engine))
        {
            return false;
        }

        unsafe
        {
            // fixed pins the array only for the duration of the native call; an empty array yields
            // a null pointer with length 0.
            fixed (byte* ptr = state)
            {
                return NativeKiwiSynth.StateSet(engine, (nint)ptr, (nuint)state.Length) == 0;
            }
        }
    }

    public bool ShowEditor(int trackId, nint parentHandle, string? currentPresetName = null)
    {
        if (!_engines.TryGetValue(trackId, out nint engine))
        {
            Logger.Warn($"[KiwiSynth] ShowEditor failed — trackId={trackId} not found in _engines (count={_engines.Count}, keys=[{string.Join(",", _engines.Keys)}])");
            return false;
        }

        // Capture state before destroying so the UI reopens in the same condition.
        byte[]? captured = GetState(trackId);
        // Any open editor for the track is destroyed before the new one is created, so a track has
        // at most one view. If creation then fails, the track is left with no editor.
        DestroyEditor(trackId);

        Logger.Debug($"[KiwiSynth] EditorCreate: trackId={trackId}, engine=0x{engine:X}, parentHandle=0x{parentHandle:X}, instrumentList=0x{_instrumentList:X}, preset='{currentPresetName ?? "<none>"}'");
        Logger.Debug($"[KiwiSynth] DIAGNOSTIC: calling kw_editor_create (trackId={trackId}, engine=0x{engine:X}, parent=0x{parentHandle:X}, list=0x{_instrumentList:X})");
        nint view;
        // Exceptions from the native create are logged and rethrown unchanged.
        try
        {
            view = NativeKiwiSynth.EditorCreate(engine, parentHandle, _instrumentList, currentPresetName);
        }
        catch (Exception ex)
        {
            Logger.Debug($"[KiwiSynth] DIAGNOSTIC: kw_editor_create threw before returning: {ex}");
            throw;
        }
        Logger.Debug($"[KiwiSynth] DIAGNOSTIC: kw_editor_create returned 0x{view:X}");
        // A zero view means creation failed; the old editor is already gone and the captured state
        // is not reapplied.
        if (view == 0)
        {
            Logger.Warn($"[KiwiSynth] EditorCreate returned null view for trackId={trackId}");
            return false;
        }

        _editors[trackId] = view;
        if (captured is not null)
        {
            SetState(trackId, captured);
        }

        // Trigger first idle immediately so the view renders any saved state.
        NativeKiwiSynth.EditorIdle(view);
        Logger.Debug($"[KiwiSynth] Editor opened: trackId={trackId}, view=0x{view:X}");
        return true;
    }

    private void DestroyEditor(int trackId)
    {
        if (_editors.Remove(trackId, out nint view))
        {
            NativeKiwiSynth.EditorDestroy(view);
        }
    }

    /// <summary>
    /// Drives the editor's idle processing; tracks without an open editor are ignored, so it can be
    /// called for any track.
    /// </summary>
    public void PumpEditor(int trackId)
    {
        if (_editors.TryGetValue(trackId, out nint view))
        {
            NativeKiwiSynth.EditorIdle(view);
        }
    }

    private static GeneralMidiFamily MapCategory(string category)
    {
        // Matching ignores case. "pluck" and any unlisted category fall back to SynthLead, and
        // "keys" shares Piano with "piano".
        return category.ToLowerInvariant() switch
        {
            "bass" => GeneralMidiFamily.Bass,
            "lead" => GeneralMidiFamily.SynthLead,
            "pad" => GeneralMidiFamily.SynthPad,
            "keys" or "piano" => GeneralMidiFamily.Piano,
            "organ" => GeneralMidiFamily.Organ,
            "strings" => GeneralMidiFamily.Strings,
            "guitar" => GeneralMidiFamily.Guitar,
            "reed" => GeneralMidiFamily.Reed,
            "pipe" => GeneralMidiFamily.Pipe,
            "pluck" => GeneralMidiFamily.SynthLead,
            "drums" or "percussion" => GeneralMidiFamily.Drums,
            _ => GeneralMidiFamily.SynthLead,
        };
    }

    // Verify the bridge's KS_RegisterKiwiSynth is present before enabling embedding.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ProbeBridge(INativeHost host)
    {
        // Only a missing entry point counts as failure. The call's result is discarded, and any
        // other exception propagates out of the constructor.
        try
        {
            host.RegisterKiwiSynth(0);
            return true;
        }
        catch (EntryPointNotFoundException)
        {
            Logger.Warn("KS_RegisterKiwiSynth not found in TortarixHost — JUCE bridge not yet implemented.");
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ProbeKiwiSynthDll()
    {
        try
        {
            // ParamCount is called only to make the library load and the entry point resolve; its
            // value is ignored.
            NativeKiwiSynth.ParamCount();
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Logger.Warn("KiwiSynth DLL not available — synth instruments disabled. (" + ex.GetType().Name + ")");
            return false;
        }
    }

    /// <summary>
    /// The finalizer runs the same Dispose path, unless an explicit Dispose already suppressed it.
    /// </summary>
    ~KiwiSynthEngineManager()
    {
        Dispose();
    }
}
