using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Tortarix.Audio.Vst3;
using Tortarix.Core;
using Tortarix.Native;
using Tortarix.Sequencer.Model;

namespace Tortarix.Audio.Kiwipulse;

/// <summary>
/// The real <see cref="IKiwipulseHost"/>, backed by KiwipulseCAPI.
///
/// One engine per track. The rendered sound does not flow through here: each engine is handed to
/// the audio host through <see cref="RegisterForRender"/>, and unregistered when its track closes.
/// </summary>
internal sealed class NativeKiwipulseHost : IKiwipulseHost
{
    /// <summary>Used only if the host cannot say.</summary>
    private const double FallbackSampleRate = 44100.0;
    /// <summary>
    /// Every engine is prepared for blocks of at most this many frames, both the startup probe and
    /// each track's engine.
    /// </summary>
    private const int MaxBlockSize = 1024;

    /// <summary>The address of the engine's process function, resolved once from the native library.</summary>
    private static IntPtr _processAddress;

    private readonly INativeHost _nativeHost;
    private readonly ConcurrentDictionary<string, NativeKiwipulseSession> _sessions = new();

    /// <summary>The registration token per track id; keyed by track so close can find it.</summary>
    private readonly ConcurrentDictionary<string, int> _renderIds = new();
    /// <summary>The reverse lookup from a registration token to its session.</summary>
    private readonly ConcurrentDictionary<int, NativeKiwipulseSession> _byRenderId = new();
    /// <summary>
    /// Prewarm runs the editor warm-up at most once per host; later calls return at once.
    /// </summary>
    private bool _prewarmed;
    private bool _disposed;
    /// <summary>
    /// The last transport state, kept so an engine opened later starts in step with the others.
    /// </summary>
    private double _bpm = 120.0;
    private bool _playing;

    public NativeKiwipulseHost(INativeHost nativeHost)
    {
        _nativeHost = nativeHost;
        // Create a throwaway engine to read the capability set once, at startup, rather than per track.
        using var probe = NativeKiwipulseSession.Create(SampleRate(), MaxBlockSize);
        Capabilities = Translate(probe.Capabilities);
        Logger.Info($"[Kiwipulse] ABI v1, capabilities: {Capabilities}");
    }

    public bool IsAvailable => true;

    public KiwipulseCapabilities Capabilities { get; }

    public IKiwipulseSession OpenSession(Track track)
    {
        // Opening a track twice hands back the same engine, so a second render registration is
        // never made.
        if (_sessions.TryGetValue(track.Id, out var existing))
        {
            return existing;
        }
        var session = NativeKiwipulseSession.Create(SampleRate(), MaxBlockSize);
        // The session is stored before registering, so a track whose render registration fails
        // still gets an editable, saveable kit.
        _sessions[track.Id] = session;
        // A new engine starts from its transport block's defaults, so it is given the current
        // tempo and play state here.
        session.SetTransport(_bpm, _playing);
        RegisterForRender(track, session);
        Logger.Info($"[Kiwipulse] Engine created for track '{track.Name}'");
        return session;
    }

    public IKiwipulseSession RestoreSession(Track track, byte[] package)
    {
        // An engine already open for this track wins, and the package is not loaded into it.
        if (_sessions.TryGetValue(track.Id, out var existing))
        {
            return existing;
        }
        // No factory kit, since the saved package is loaded over the empty engine straight away.
        var session = NativeKiwipulseSession.Create(SampleRate(), MaxBlockSize, withFactoryKit: false);
        _sessions[track.Id] = session;
        // If loading throws, the session stays in the map without a render registration and is
        // only disposed by CloseSession or Dispose.
        session.LoadPackage(package);
        session.SetTransport(_bpm, _playing);
        RegisterForRender(track, session);
        Logger.Info($"[Kiwipulse] Engine restored for track '{track.Name}' ({package.Length} bytes)");
        return session;
    }

    public IKiwipulseSession SessionFor(Track track) =>
        _sessions.TryGetValue(track.Id, out var session) ? session : NullKiwipulseSession.Instance;

    public void CloseSession(Track track)
    {
        if (!_sessions.TryRemove(track.Id, out var session))
        {
            return;
        }
        if (_renderIds.TryRemove(track.Id, out var renderId))
        {
            // Unregister before disposing, so the render pool stops reading the engine and its
            // transport block before they are freed.
            _nativeHost.UnregisterKiwipulse(renderId);
            _byRenderId.TryRemove(renderId, out _);
        }
        session.Dispose();
    }

    public IKiwipulseSession SessionForRenderId(int renderId) =>
        _byRenderId.TryGetValue(renderId, out var session) ? session : NullKiwipulseSession.Instance;

    /// <summary>
    /// Zero means the track has no registration, since a refused registration stores nothing.
    /// </summary>
    public int RenderIdFor(Track track) => _renderIds.GetValueOrDefault(track.Id);

    /// <summary>The host's own sample clock.</summary>
    public long FrameClock => _nativeHost.GetKiwipulseFrameClock();

    public void SetTransport(double bpm, bool playing)
    {
        _bpm = bpm;
        _playing = playing;
        foreach (var session in _sessions.Values)
        {
            session.SetTransport(bpm, playing);
        }
        // A second pass, so every engine has the new transport before the counters are read and
        // logged.
        foreach (var (id, session) in _sessions)
        {
            var stats = session.Stats;
            Logger.Info(
                $"[Kiwipulse] transport playing={playing} bpm={bpm:0.#} track {id}: " +
                $"queued={stats.Queued} played={stats.Played} dropped={stats.Dropped} " +
                $"late={stats.Late} flushed={stats.Flushed}");
        }
    }

    public void FlushQueuedHits()
    {
        foreach (var session in _sessions.Values)
        {
            session.FlushQueuedHits();
        }
    }

    public void Prewarm()
    {
        if (_prewarmed)
        {
            return;
        }
        _prewarmed = true;
        NativeKiwipulse.EditorPrewarm();
    }

    public void Poll()
    {
        foreach (var session in _sessions.Values)
        {
            session.Poll();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Editors are closed first and the editor layer is shut down before any engine is freed.
        foreach (var session in _sessions.Values)
        {
            session.CloseEditor();
        }
        NativeKiwipulse.EditorShutdown();
        // Every registration is dropped before any session is disposed, so rendering never touches
        // freed memory.
        foreach (var renderId in _renderIds.Values)
        {
            _nativeHost.UnregisterKiwipulse(renderId);
        }
        _renderIds.Clear();
        _byRenderId.Clear();
        foreach (var session in _sessions.Values)
        {
            session.Dispose();
        }
        _sessions.Clear();
    }

    /// <summary>
    /// Points the host's render pool at a session's engine. Best-effort: if it fails the kit still
    /// works for editing and saving, it just stays silent.
    /// </summary>
    private void RegisterForRender(Track track, NativeKiwipulseSession session)
    {
        var processAddress = ProcessAddress();
        if (processAddress == IntPtr.Zero)
        {
            return;
        }
        var renderId = _nativeHost.RegisterKiwipulse(
            session.EnginePointer, processAddress, session.Transport, NativeKiwipulseSession.PlayheadOffset);
        // A negative token is how the audio host refuses; nothing is recorded, so the track stays
        // unregistered.
        if (renderId < 0)
        {
            Logger.Warn($"[Kiwipulse] The audio host refused to render track '{track.Name}' — its kit can " +
                        "still be edited, but it will be silent.");
            return;
        }
        _renderIds[track.Id] = renderId;
        _byRenderId[renderId] = session;
    }

    /// <summary>Resolves <c>kp_process</c> once, through the platform's native library loader.</summary>
    private static IntPtr ProcessAddress()
    {
        // A failed lookup leaves the address zero, so every later call tries the load again.
        if (_processAddress != IntPtr.Zero)
        {
            return _processAddress;
        }
        try
        {
            var library = NativeLibrary.Load("KiwipulseCAPI", typeof(NativeKiwipulseHost).Assembly, null);
            _processAddress = NativeLibrary.GetExport(library, "kp_process");
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Kiwipulse] Could not resolve kp_process ({ex.Message}) — Kiwipulse tracks will be silent.");
        }
        return _processAddress;
    }

    /// <summary>The host's sample rate, with a fallback rather than handing the engine zero.</summary>
    private double SampleRate()
    {
        var rate = _nativeHost.GetHostSampleRate();
        return rate > 0 ? rate : FallbackSampleRate;
    }

    private static KiwipulseCapabilities Translate(uint flags)
    {
        var result = KiwipulseCapabilities.None;
        // The native flags map bit by bit: 1 multi-out, 2 note locks, 4 sound lock, 8 editor; any
        // other bits are dropped. For example 0x9 gives MultiOut and Editor.
        if ((flags & 1) != 0)
        {
            result |= KiwipulseCapabilities.MultiOut;
        }
        if ((flags & 2) != 0)
        {
            result |= KiwipulseCapabilities.NoteLocks;
        }
        if ((flags & 4) != 0)
        {
            result |= KiwipulseCapabilities.SoundLock;
        }
        if ((flags & 8) != 0)
        {
            result |= KiwipulseCapabilities.Editor;
        }
        return result;
    }
}
