/*
 * Acts as a session with no engine beneath it. It reports no kit, no drums, macros or parameters,
 * zero counters and an empty package, and it ignores every play, macro and editor call. The shared
 * Instance is returned by both hosts whenever a track has no real session.
 */
namespace Tortarix.Audio.Kiwipulse;

/// <summary>A session with no kit under it, for hosts that have no engine to give one.</summary>
internal sealed class NullKiwipulseSession : IKiwipulseSession
{
    private NullKiwipulseSession()
    {
    }

    /// <summary>
    /// Has a private constructor, so this single shared instance is the only one.
    /// </summary>
    public static readonly NullKiwipulseSession Instance = new();

    public bool HasKit => false;

    /// <summary>
    /// Gives a fixed 800 by 600 size even though ShowEditor opens nothing.
    /// </summary>
    public EditorSize PreferredEditorSize => new(800, 600);

    public IReadOnlyList<KiwipulseDrum> Drums => Array.Empty<KiwipulseDrum>();

    public uint KitGeneration => 0;

    public KiwipulseStats Stats => new(0, 0, 0, 0, 0);

    public IReadOnlyList<KiwipulseMacro> Macros => Array.Empty<KiwipulseMacro>();

    public void SetMacro(int index, float value)
    {
    }

    public IReadOnlyList<KiwipulseParameter> LockableParameters(int track) => Array.Empty<KiwipulseParameter>();

    public void Play(KiwipulseHit hit)
    {
    }

    public void FlushQueuedHits()
    {
    }

    public byte[] SavePackage() => Array.Empty<byte>();

    public void LoadPackage(byte[] package)
    {
    }

    public void ShowEditor(IntPtr parentHandle)
    {
    }

    public void SetEditorBounds(int x, int y, int width, int height)
    {
    }

    public void CloseEditor()
    {
    }

    public void PumpEditor()
    {
    }
}
