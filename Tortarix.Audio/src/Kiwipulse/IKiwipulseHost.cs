using Tortarix.Sequencer.Model;

namespace Tortarix.Audio.Kiwipulse;

/// <summary>What one Kiwipulse core is able to do.</summary>
[Flags]
public enum KiwipulseCapabilities
{
    /// <summary>
    /// No capability bits are set. Test each flag with a bitwise AND rather than equality, because
    /// a core may report several together.
    /// </summary>
    None = 0,

    /// <summary>The plate can publish separate drum outputs rather than one summed stereo bus.</summary>
    MultiOut = 1 << 0,

    /// <summary>Per-note locks.</summary>
    NoteLocks = 1 << 1,

    /// <summary>Locks wider than a note.</summary>
    SoundLock = 1 << 2,

    /// <summary>A native editor.</summary>
    Editor = 1 << 3,
}

/// <summary>
/// The Kiwipulse engine: session lifetime per track, with kit state saved and restored through
/// <see cref="IKiwipulseSession.SavePackage"/> and <see cref="IKiwipulseSession.LoadPackage"/>.
/// </summary>
public interface IKiwipulseHost : IDisposable
{
    /// <summary>
    /// Check this before opening sessions.
    /// </summary>
    bool IsAvailable { get; }
    KiwipulseCapabilities Capabilities { get; }

    /// <summary>Find or create the session for a track.</summary>
    IKiwipulseSession OpenSession(Track track);

    /// <summary>Create a session for a track, restoring a previously saved package.</summary>
    IKiwipulseSession RestoreSession(Track track, byte[] package);

    /// <summary>Close the track's session.</summary>
    void CloseSession(Track track);

    /// <summary>The track's session, or null if its instrument is not Kiwipulse.</summary>
    IKiwipulseSession? SessionFor(Track track);

    /// <summary>The session a render id names.</summary>
    IKiwipulseSession? SessionForRenderId(int renderId);

    /// <summary>The numeric id a track's audio renders under.</summary>
    int RenderIdFor(Track track);

    /// <summary>Frames the live sessions have rendered.</summary>
    long FrameClock { get; }

    /// <summary>Tempo and transport state.</summary>
    void SetTransport(double bpm, bool playing);

    /// <summary>Dispatch hits held for later playback.</summary>
    void FlushQueuedHits();

    /// <summary>Prepare the engine ahead of rendering.</summary>
    void Prewarm();

    /// <summary>Drain generated MIDI. Called periodically.</summary>
    void Poll();
}

/// <summary>
/// One track's Kiwipulse kit — editor, macros, locks and project state.
/// </summary>
public interface IKiwipulseSession
{
    bool HasKit { get; }
    EditorSize PreferredEditorSize { get; }
    IReadOnlyList<KiwipulseDrum> Drums { get; }
    /// <summary>
    /// A generation counter that lets a caller recognise kit data taken before the kit changed.
    /// </summary>
    uint KitGeneration { get; }
    KiwipulseStats Stats { get; }

    /// <summary>Macro descriptors for the kit's drums.</summary>
    IReadOnlyList<KiwipulseMacro> Macros { get; }

    /// <summary>Sets a Kiwipulse voice parameter by macro index.</summary>
    void SetMacro(int index, float value);

    /// <summary>The parameters one drum exposes for lanes.</summary>
    IReadOnlyList<KiwipulseParameter> LockableParameters(int track);

    void Play(KiwipulseHit hit);
    void FlushQueuedHits();

    /// <summary>Kit package for saving with the project.</summary>
    byte[] SavePackage();
    /// <summary>
    /// Takes a byte array produced by SavePackage. The host uses the same format in RestoreSession.
    /// </summary>
    void LoadPackage(byte[] package);

    /// <summary>The native editor.</summary>
    void ShowEditor(nint parentHandle);
    void SetEditorBounds(int x, int y, int width, int height);
    void CloseEditor();
    void PumpEditor();
}
