/*
 * Wraps one native engine handle together with an unmanaged transport block that a render host
 * reads while the engine plays. Create builds the engine, prepares it for a sample rate and block
 * size, and reads its capability flags; if any step fails, it frees both the handle and the block.
 * Every query goes through Ptr into a native call, passing a struct whose StructSize is filled in
 * first. Any result other than Ok turns into a KiwipulseException that carries the engine's own
 * error text. Dispose tears down in order: the editor, then the engine, then the transport block.
 */
using System.Runtime.InteropServices;
using System.Text;
using Tortarix.Native;

namespace Tortarix.Audio.Kiwipulse;

/// <summary>
/// One track's Kiwipulse engine, behind the managed handle. Every reference to the handle goes
/// through <see cref="Ptr"/>.
/// </summary>
internal sealed class NativeKiwipulseSession : IKiwipulseSession, IDisposable
{
    /// <summary>The editor focuses its default track.</summary>
    private const int DefaultFocusTrack = -1;

    /// <summary>
    /// Owns the engine. HasKit reports whether it is still valid, and Ptr hands out its raw
    /// pointer.
    /// </summary>
    private readonly KiwipulseEngineHandle _handle;
    /// <summary>The transport block read by the host's render process.</summary>
    private IntPtr _transport;
    /// <summary>
    /// Zero whenever no editor is open. CloseEditor treats zero as nothing to destroy.
    /// </summary>
    private IntPtr _editorView;

    /// <summary>
    /// Only Create calls this, and the new session takes ownership of both the handle and the
    /// transport block.
    /// </summary>
    private NativeKiwipulseSession(KiwipulseEngineHandle handle, uint capabilities, IntPtr transport)
    {
        _handle = handle;
        Capabilities = capabilities;
        _transport = transport;
    }

    public IntPtr Transport => _transport;

    public IntPtr EnginePointer => Ptr;

    public uint Capabilities { get; }

    /// <summary>
    /// DangerousGetHandle adds no reference, so this pointer is only good until Dispose releases
    /// the handle.
    /// </summary>
    private IntPtr Ptr => _handle.DangerousGetHandle();

    public void Dispose()
    {
        // The editor view was made from this engine, so it is destroyed before the handle is
        // released.
        CloseEditor();
        _handle.Dispose();
        if (_transport != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_transport);
            // Zeroing the pointer makes a second Dispose skip the free.
            _transport = IntPtr.Zero;
        }
    }

    public unsafe void SetTransport(double bpm, bool playing)
    {
        // Writes straight into the shared block that the render side reads. No copy or call into
        // the engine is made.
        var block = (KpTransport*)_transport;
        block->Bpm = bpm;
        // The block stores the playing state as an integer, 1 or 0.
        block->Playing = playing ? 1 : 0;
    }

    public bool HasKit => !_handle.IsInvalid;

    public EditorSize PreferredEditorSize
    {
        get
        {
            NativeKiwipulse.EditorPreferredSize(out var width, out var height);
            return new EditorSize(width, height);
        }
    }

    public IReadOnlyList<KiwipulseDrum> Drums
    {
        get
        {
            var drums = new List<KiwipulseDrum>(8);
            // Asks for at most 8 tracks and stops at the first one the engine does not answer with
            // Ok. If track 3 fails, the list holds tracks 0 to 2 and nothing is thrown.
            for (var track = 0; track < 8; track++)
            {
                // Each track gets a fresh struct with its size set, so no data carries over from
                // the previous track.
                var info = NewTrackInfo();
                if (NativeKiwipulse.GetTrackInfo(Ptr, track, ref info) != KpResult.Ok)
                {
                    break;
                }
                drums.Add(ToDrum(track, info));
            }
            return drums;
        }
    }

    public uint KitGeneration
    {
        get
        {
            Check(NativeKiwipulse.GetKitGeneration(Ptr, out var generation), "read the kit generation");
            return generation;
        }
    }

    public KiwipulseStats Stats
    {
        get
        {
            var stats = NewStats();
            Check(NativeKiwipulse.GetStats(Ptr, ref stats), "read the engine's counters");
            return new KiwipulseStats(
                stats.NotesQueued, stats.NotesPlayed, stats.NotesDropped, stats.NotesLate, stats.NotesFlushed);
        }
    }

    public IReadOnlyList<KiwipulseMacro> Macros
    {
        get
        {
            // Always reads exactly 4 macros. Unlike Drums, any failed read throws instead of
            // ending the list.
            var macros = new List<KiwipulseMacro>(4);
            for (var index = 0; index < 4; index++)
            {
                var info = NewMacroInfo();
                Check(NativeKiwipulse.GetMacro(Ptr, index, ref info), $"read macro {index}");
                macros.Add(new KiwipulseMacro(index, ReadName(info), info.Value));
            }
            return macros;
        }
    }

    public void SetMacro(int index, float value) => Check(NativeKiwipulse.SetMacro(Ptr, index, value), $"set macro {index}");

    public IReadOnlyList<KiwipulseParameter> LockableParameters(int track)
    {
        // The engine supplies the count first. Any failed read throws, and the partly built list
        // is dropped.
        Check(NativeKiwipulse.GetParamCount(Ptr, track, out var count), $"count lockable parameters on track {track}");
        var parameters = new List<KiwipulseParameter>(count);
        for (var index = 0; index < count; index++)
        {
            var info = NewParamInfo();
            Check(NativeKiwipulse.GetParam(Ptr, track, index, ref info), $"read parameter {index} on track {track}");
            parameters.Add(ToParameter(info));
        }
        return parameters;
    }

    public unsafe void Play(KiwipulseHit hit)
    {
        // A hit with null Locks plays with no locks.
        var locks = hit.Locks ?? Array.Empty<KiwipulseLock>();
        // Throws before any native call, since the stack buffer below has room for only 8 locks.
        if (locks.Count > 8)
        {
            throw new KiwipulseException($"A hit may carry at most 8 parameter locks, not {locks.Count}.");
        }
        var note = new KpNote
        {
            Track = hit.Track,
            MidiNote = hit.MidiNote,
            Velocity = hit.Velocity,
            SoundOverride = hit.SoundOverride,
            SampleTime = hit.SampleTime,
        };
        // Only the first locks.Count entries are filled, and that same count is passed to NoteOn,
        // so the engine reads only those.
        var notesLocks = stackalloc KpNoteLock[8];
        for (var index = 0; index < locks.Count; index++)
        {
            notesLocks[index] = new KpNoteLock { ParamId = locks[index].ParamId, Value = locks[index].Value };
        }
        Check(NativeKiwipulse.NoteOn(Ptr, in note, notesLocks, locks.Count), $"play track {hit.Track}");
    }

    public void FlushQueuedHits() => NativeKiwipulse.FlushNotes(Ptr);

    public byte[] SavePackage()
    {
        // Uses a two-call pattern: a null buffer first to learn the size, then a real buffer. If
        // the engine reports 1000 bytes but writes 900, the result is trimmed to buffer[..900].
        Check(NativeKiwipulse.SavePackage(Ptr, null, 0, out var size), "measure the Kiwipulse package");
        if (size <= 0)
        {
            // A size of zero or less saves as an empty array.
            return Array.Empty<byte>();
        }
        var buffer = new byte[size];
        Check(NativeKiwipulse.SavePackage(Ptr, buffer, buffer.Length, out var written), "save the Kiwipulse package");
        return written == buffer.Length ? buffer : buffer[..written];
    }

    public void LoadPackage(byte[] package)
    {
        // An empty package is skipped, so restoring from no bytes leaves the engine as Create made
        // it.
        if (package.Length == 0)
        {
            return;
        }
        Check(NativeKiwipulse.LoadPackage(Ptr, package, package.Length), "load the Kiwipulse package");
    }

    public void ShowEditor(IntPtr parentHandle)
    {
        // Closes any open view first, so a session has at most one editor.
        CloseEditor();
        Check(NativeKiwipulse.EditorCreate(Ptr, parentHandle, DefaultFocusTrack, out var view), "open the Kiwipulse editor");
        _editorView = view;
        // One idle pass right after creation, before any caller pumps the editor.
        NativeKiwipulse.EditorIdle(_editorView);
    }

    public void SetEditorBounds(int x, int y, int width, int height) =>
        NativeKiwipulse.EditorSetBounds(_editorView, x, y, width, height);

    public void CloseEditor()
    {
        if (_editorView == IntPtr.Zero)
        {
            return;
        }
        NativeKiwipulse.EditorDestroy(_editorView);
        _editorView = IntPtr.Zero;
    }

    public void PumpEditor() => NativeKiwipulse.EditorIdle(_editorView);

    public static NativeKiwipulseSession Create(
        double sampleRate, int maxBlockSize, bool withFactoryKit = true)
    {
        // Passes 0 to build the engine with its factory kit and 1 to build it without.
        var handle = KiwipulseEngineHandle.Create(withFactoryKit ? 0u : 1u);
        var transport = AllocTransport();
        try
        {
            CheckOn(handle, NativeKiwipulse.Prepare(handle.DangerousGetHandle(), sampleRate, maxBlockSize),
                "prepare the Kiwipulse engine");
            CheckOn(handle, NativeKiwipulse.GetCapabilities(handle.DangerousGetHandle(), out var capabilities),
                "read the Kiwipulse engine's capabilities");
            return new NativeKiwipulseSession(handle, capabilities, transport);
        }
        catch
        {
            // The handle and the block are both freed before rethrowing, so a failed Create
            // releases what it allocated.
            Marshal.FreeHGlobal(transport);
            handle.Dispose();
            throw;
        }
    }

    /// <summary>Where the play head sits inside the transport block, for registering with the host.</summary>
    public static int PlayheadOffset => (int)Marshal.OffsetOf<KpTransport>(nameof(KpTransport.Playhead));

    /// <summary>Allocates the transport block with its size set.</summary>
    private static unsafe IntPtr AllocTransport()
    {
        // AllocHGlobal does not zero memory. The whole struct is written at once so that no field
        // holds garbage: stopped, 120 bpm, play head at 0.
        var transport = Marshal.AllocHGlobal(sizeof(KpTransport));
        *(KpTransport*)transport = new KpTransport
        {
            StructSize = (uint)sizeof(KpTransport),
            Playing = 0,
            Bpm = 120.0,
            Playhead = 0,
        };
        return transport;
    }

    /// <summary>Lets the engine do its periodic work. Call from a main-thread timer.</summary>
    public void Poll() => NativeKiwipulse.Poll(Ptr);

    /// <summary>A zeroed info struct with its own size filled in.</summary>
    private static unsafe KpTrackInfo NewTrackInfo() => new() { StructSize = (uint)sizeof(KpTrackInfo) };

    /// <summary>
    /// Follows the same pattern as NewTrackInfo: zeroed, with StructSize set.
    /// </summary>
    private static unsafe KpMacroInfo NewMacroInfo() => new() { StructSize = (uint)sizeof(KpMacroInfo) };

    private static unsafe KpParamInfo NewParamInfo() => new() { StructSize = (uint)sizeof(KpParamInfo) };

    private static unsafe KpStats NewStats() => new() { StructSize = (uint)sizeof(KpStats) };

    /// <summary>
    /// The capacities passed to ReadUtf8 bound each scan, so a name with no NUL stops at that
    /// length.
    /// </summary>
    private static unsafe KiwipulseDrum ToDrum(int track, KpTrackInfo info) =>
        new(
            track,
            info.MidiNote,
            ReadUtf8(info.Name, 48),
            ReadUtf8(info.Machine, 24),
            info.ChokeGroup,
            info.Chromatic != 0,
            info.Muted != 0,
            info.Gain,
            info.Pan);

    private static unsafe KiwipulseParameter ToParameter(KpParamInfo info) =>
        new(
            info.ParamId,
            ReadUtf8(info.Name, 32),
            info.Min,
            info.Max,
            info.Default,
            info.IsSwitch != 0,
            info.ChoiceCount);

    private static unsafe string ReadName(KpMacroInfo info) => ReadUtf8(info.Name, 24);

    /// <summary>Reads a NUL-terminated UTF-8 string out of a fixed inline buffer.</summary>
    private static unsafe string ReadUtf8(byte* field, int capacity)
    {
        // Counts bytes up to the first NUL or the capacity. For "Kick" followed by a NUL with
        // capacity 48, the length is 4.
        var length = 0;
        while (length < capacity && field[length] != 0)
        {
            length++;
        }
        return Encoding.UTF8.GetString(field, length);
    }

    /// <summary>
    /// Reports failures against this session's own handle.
    /// </summary>
    private void Check(KpResult result, string what) => CheckOn(_handle, result, what);

    private static void CheckOn(KiwipulseEngineHandle handle, KpResult result, string what)
    {
        if (result == KpResult.Ok)
        {
            return;
        }
        // The message reads "Could not <what>: <result>. <engine text>". TrimEnd drops the
        // trailing space when the engine text is empty.
        throw new KiwipulseException($"Could not {what}: {result}. {LastError(handle)}".TrimEnd());
    }

    /// <summary>The engine's human-readable account of its last failure.</summary>
    private static string LastError(KiwipulseEngineHandle handle)
    {
        var engine = handle.DangerousGetHandle();
        // Measures the text first. Any non-Ok result or a size of zero yields an empty string, so
        // building an error message never throws.
        if (NativeKiwipulse.GetLastError(engine, null, 0, out var size) != KpResult.Ok || size <= 0)
        {
            return string.Empty;
        }
        var buffer = new byte[size];
        if (NativeKiwipulse.GetLastError(engine, buffer, buffer.Length, out var copied) != KpResult.Ok)
        {
            return string.Empty;
        }
        // Math.Min keeps the decode inside the buffer if the engine reports more bytes copied than
        // it holds.
        return System.Text.Encoding.UTF8.GetString(buffer, 0, Math.Min(copied, buffer.Length));
    }
}
