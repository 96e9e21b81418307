/*
 * Declares the KiwipulseCAPI native entry points as source-generated LibraryImport stubs, along
 * with the limits and bit flags that go with them. Most calls take the nint engine handle that
 * Create hands back through its out parameter, and Destroy takes that same handle. Most calls
 * report a KpResult. EditorCreate hands back a separate view handle, and EditorSetBounds,
 * EditorIdle and EditorDestroy take that handle instead of the engine.
 */
using System.Runtime.InteropServices;

namespace Tortarix.Native;

internal static partial class NativeKiwipulse
{
    /// <summary>
    /// Every import below names this library, so renaming it here retargets all of them at once.
    /// </summary>
    private const string LibName = "KiwipulseCAPI";

    public const int AbiVersion = 1;
    public const int MaxTracks = 8;
    public const int MaxParams = 64;
    public const int MaxNoteLocks = 8;
    public const int MacroCount = 4;
    public const int TrackBaseNote = 60;
    public const long NoteImmediate = -1;

    /// <summary>
    /// This is a Create flag, separate from the capability bits below even though both start at 1.
    /// Each Cap value is a single bit (1, 2, 4, 8), so a test such as (flags &amp; CapEditor) != 0
    /// checks one capability in the uint that GetCapabilities writes.
    /// </summary>
    public const uint CreateNoFactoryKit = 1;
    public const uint CapMultiOut = 1;
    public const uint CapNoteLocks = 2;
    public const uint CapSoundLock = 4;
    public const uint CapEditor = 8;

    [LibraryImport(LibName, EntryPoint = "kp_abi_version")]
    internal static partial int AbiVersionOf();

    [LibraryImport(LibName, EntryPoint = "kp_create")]
    internal static partial KpResult Create(int abiVersion, uint flags, out nint engine);

    [LibraryImport(LibName, EntryPoint = "kp_destroy")]
    internal static partial void Destroy(nint engine);

    [LibraryImport(LibName, EntryPoint = "kp_get_capabilities")]
    internal static partial KpResult GetCapabilities(nint engine, out uint flags);

    /// <summary>
    /// The caller owns dst and states its size in capacity. The array is marshalled as [Out], so
    /// bytes written by the native side show up in dst after the call, and length carries the count
    /// back.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kp_get_last_error")]
    internal static unsafe partial KpResult GetLastError(nint engine,
        [Out] byte[] dst, int capacity, out int length);

    [LibraryImport(LibName, EntryPoint = "kp_prepare")]
    internal static partial KpResult Prepare(nint engine, double sampleRate, int maxBlockSize);

    [LibraryImport(LibName, EntryPoint = "kp_poll")]
    internal static partial void Poll(nint engine);

    /// <summary>
    /// locks is a raw pointer, so the caller must keep lockCount entries pinned or stack-allocated
    /// until the call returns. note is passed by readonly reference rather than copied.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kp_note_on")]
    internal static unsafe partial KpResult NoteOn(nint engine, in KpNote note,
        KpNoteLock* locks, int lockCount);

    [LibraryImport(LibName, EntryPoint = "kp_process")]
    internal static unsafe partial KpResult Process(nint engine,
        float* outL, float* outR, int nframes, in KpTransport transport);

    /// <summary>
    /// pairs points to numPairs pointers, and each one must be a live buffer that stays pinned for
    /// the whole call, like outL and outR above.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kp_process_multi")]
    internal static unsafe partial KpResult ProcessMulti(nint engine, float** pairs,
        int numPairs, int nframes, in KpTransport transport);

    /// <summary>
    /// The struct goes by reference in both directions, so the caller supplies the storage that the
    /// result fills.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kp_get_track_info")]
    internal static unsafe partial KpResult GetTrackInfo(nint engine, int track,
        ref KpTrackInfo info);

    [LibraryImport(LibName, EntryPoint = "kp_get_kit_generation")]
    internal static partial KpResult GetKitGeneration(nint engine, out uint generation);

    [LibraryImport(LibName, EntryPoint = "kp_get_stats")]
    internal static partial KpResult GetStats(nint engine, ref KpStats stats);

    [LibraryImport(LibName, EntryPoint = "kp_reset_stats")]
    internal static partial void ResetStats(nint engine);

    [LibraryImport(LibName, EntryPoint = "kp_set_macro")]
    internal static partial KpResult SetMacro(nint engine, int index, float value);

    [LibraryImport(LibName, EntryPoint = "kp_get_macro")]
    internal static partial KpResult GetMacro(nint engine, int index, ref KpMacroInfo info);

    [LibraryImport(LibName, EntryPoint = "kp_get_param_count")]
    internal static unsafe partial KpResult GetParamCount(nint engine, int track, out int count);

    [LibraryImport(LibName, EntryPoint = "kp_get_param")]
    internal static unsafe partial KpResult GetParam(nint engine, int track, int index,
        ref KpParamInfo info);

    [LibraryImport(LibName, EntryPoint = "kp_flush_notes")]
    internal static partial void FlushNotes(nint engine);

    /// <summary>
    /// This uses the same caller-owned buffer, capacity and length pattern as GetLastError.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kp_save_package")]
    internal static unsafe partial KpResult SavePackage(nint engine, [Out] byte[] dst,
        int capacity, out int length);

    [LibraryImport(LibName, EntryPoint = "kp_load_package")]
    internal static unsafe partial KpResult LoadPackage(nint engine, [In] byte[] src,
        int length);

    [LibraryImport(LibName, EntryPoint = "kp_editor_create")]
    internal static unsafe partial KpResult EditorCreate(nint engine, nint parentHandle,
        int focusTrack, out nint view);

    /// <summary>
    /// This call takes no engine or view handle, so it can be called before any view exists.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kp_editor_preferred_size")]
    internal static partial void EditorPreferredSize(out int width, out int height);

    [LibraryImport(LibName, EntryPoint = "kp_editor_destroy")]
    internal static partial void EditorDestroy(nint view);

    [LibraryImport(LibName, EntryPoint = "kp_editor_set_bounds")]
    internal static partial void EditorSetBounds(nint view, int x, int y,
        int width, int height);

    [LibraryImport(LibName, EntryPoint = "kp_editor_idle")]
    internal static partial void EditorIdle(nint view);

    /// <summary>
    /// Neither this nor EditorShutdown takes a handle, so both act outside any single engine or
    /// view.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "kp_editor_prewarm")]
    internal static partial void EditorPrewarm();

    [LibraryImport(LibName, EntryPoint = "kp_editor_shutdown")]
    internal static partial void EditorShutdown();
}
