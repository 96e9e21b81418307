/*
 * Declares the raw native entry points of the KiwisynthCAPI library through source-generated
 * LibraryImport stubs, with no managed wrapping. Engines, editor views and instrument lists are
 * passed around as opaque nint handles: create calls return them and the other calls take them
 * back. Strings going in are marshalled to UTF-8, while text, JSON, state and info coming back
 * arrive as raw pointers that the caller must read. Parameter and version queries take no engine
 * handle.
 */
using System.Runtime.InteropServices;

namespace Tortarix.Native;

internal static unsafe partial class NativeKiwiSynth
{
    /// <summary>
    /// Given without prefix or extension, so the runtime's native library probing can try the
    /// platform forms (lib prefix, .dll, .so, .dylib).
    /// </summary>
    private const string LibName = "KiwisynthCAPI";

    // ========================================================================
    // Constants
    // ========================================================================

    public const byte MidiNoteOn = 1;
    /// <summary>
    /// The event-kind codes run from 1 to 6, and none of them is 0.
    /// </summary>
    public const byte MidiNoteOff = 2;
    public const byte MidiCC = 3;
    public const byte MidiAftertouch = 4;
    public const byte MidiPolyAT = 5;
    public const byte MidiPitchBend = 6;

    // ========================================================================
    // Engine functions
    // ========================================================================

    [LibraryImport(LibName, EntryPoint = "kw_editor_create", StringMarshalling = StringMarshalling.Utf8)] internal static partial nint EditorCreate(nint engine, nint parentHandle, nint instrumentList, string currentPresetName);
    /// <summary>
    /// The view handle here is the one returned by EditorCreate. The engine and instrument-list
    /// handles passed to that call are separate objects with their own destroy calls.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kw_editor_destroy")] internal static partial void EditorDestroy(nint view);
    [LibraryImport(LibName, EntryPoint = "kw_editor_idle")] internal static partial void EditorIdle(nint view);
    /// <summary>
    /// Takes no view or engine, so the preferred size can be queried before any editor is created.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kw_editor_preferred_size")] internal static partial void EditorPreferredSize(out int width, out int height);
    /// <summary>
    /// Takes no handle, so it acts on editor state shared by the whole process rather than on a
    /// single view.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kw_editor_shutdown")] internal static partial void EditorShutdown();
    [LibraryImport(LibName, EntryPoint = "kw_engine_create")] internal static partial nint EngineCreate();
    [LibraryImport(LibName, EntryPoint = "kw_engine_destroy")] internal static partial void EngineDestroy(nint engine);
    [LibraryImport(LibName, EntryPoint = "kw_engine_prepare")] internal static partial void EnginePrepare(nint engine, double sampleRate, int maxBlockSize);
    /// <summary>
    /// Output is a raw pointer, so the caller must pin or allocate a buffer sized for numChannels
    /// by numSamples samples before the call.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kw_engine_process_block")] internal static partial void ProcessBlock(nint engine, nint output, int numChannels, int numSamples);
    [LibraryImport(LibName, EntryPoint = "kw_engine_reset")] internal static partial void EngineReset(nint engine);
    [LibraryImport(LibName, EntryPoint = "kw_engine_set_param")] internal static partial void ParamSet(nint engine, int paramIndex, float value);
    [LibraryImport(LibName, EntryPoint = "kw_engine_get_param")] internal static partial float ParamGet(nint engine, int paramIndex);
    /// <summary>
    /// Passes a reference to the first event, so when count is above 1 the remaining events must
    /// follow it contiguously, as in an array or span element.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kw_engine_send_midi")] internal static partial void MidiSend(nint engine, in KwMidiEvent events, int count);
    [LibraryImport(LibName, EntryPoint = "kw_instrument_list_create_from_factory")] internal static partial nint InstrumentListCreateFromFactory();
    [LibraryImport(LibName, EntryPoint = "kw_instrument_list_create_from_directory", StringMarshalling = StringMarshalling.Utf8)] internal static partial nint InstrumentListCreateFromDirectory(string dirPath);
    [LibraryImport(LibName, EntryPoint = "kw_instrument_list_add_factory")] internal static partial int InstrumentListAddFactory(nint list);
    [LibraryImport(LibName, EntryPoint = "kw_instrument_list_add_directory", StringMarshalling = StringMarshalling.Utf8)] internal static partial int InstrumentListAddDirectory(nint list, string dirPath);
    [LibraryImport(LibName, EntryPoint = "kw_instrument_list_destroy")] internal static partial void InstrumentListDestroy(nint list);
    [LibraryImport(LibName, EntryPoint = "kw_instrument_list_count")] internal static partial int InstrumentListCount(nint list);
    /// <summary>
    /// Returns a raw nint that nothing here marshals, so callers must interpret it themselves.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kw_instrument_list_info")] internal static partial nint InstrumentListInfo(nint list, int index);
    /// <summary>
    /// Takes both an engine handle and a list handle, so both must still be alive during the call.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kw_engine_load_instrument")] internal static partial int InstrumentLoad(nint engine, nint list, int index);
    /// <summary>
    /// The JSON comes back as a pointer with an explicit byte length rather than as a managed
    /// string.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kw_engine_capture_preset_json", StringMarshalling = StringMarshalling.Utf8)] internal static partial int PresetCaptureJson(nint engine, string name, string category, out nint outJson, out nuint outLength);
    [LibraryImport(LibName, EntryPoint = "kw_engine_get_state")] internal static partial int StateGet(nint engine, out nint outData, out nuint outSize);
    /// <summary>
    /// Data is a raw pointer with an explicit size, so managed bytes must be pinned or copied to
    /// native memory first.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kw_engine_set_state")] internal static partial int StateSet(nint engine, nint data, nuint size);
    [LibraryImport(LibName, EntryPoint = "kw_engine_set_host_bpm")] internal static partial void EngineSetHostBpm(nint engine, double bpm, int isPlaying);
    [LibraryImport(LibName, EntryPoint = "kw_engine_get_voice_count")] internal static partial int EngineGetVoiceCount(nint engine);
    [LibraryImport(LibName, EntryPoint = "kw_engine_get_sample_rate")] internal static partial double EngineGetSampleRate(nint engine);
    [LibraryImport(LibName, EntryPoint = "kw_engine_estimate_tail_seconds")] internal static partial float EngineEstimateTailSeconds(nint engine);

    // ========================================================================
    // Param functions (3)
    // ========================================================================

    [LibraryImport(LibName, EntryPoint = "kw_param_count")] internal static partial int ParamCount();
    /// <summary>
    /// Turns a string id into an int, so it can be used with the paramIndex-based calls above.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kw_param_find", StringMarshalling = StringMarshalling.Utf8)] internal static partial int ParamFind(string stringId);
    [LibraryImport(LibName, EntryPoint = "kw_param_info")] internal static partial nint ParamInfo(int paramIndex);

    // ========================================================================
    // Misc functions (3)
    // ========================================================================

    [LibraryImport(LibName, EntryPoint = "kw_free")] internal static partial void Free(nint ptr);
    /// <summary>
    /// The return type is nint rather than string, so no UTF-8 conversion happens and nothing frees
    /// the result automatically; the caller converts it, for example with Marshal.PtrToStringUTF8.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kw_version")] internal static partial nint Version();
    [LibraryImport(LibName, EntryPoint = "kw_preset_format_version")] internal static partial int PresetFormatVersion();
}
