/*
 * Stands in as the host when no native engine exists. Every method is a no-op, and every lookup
 * returns zero, None, false or the shared NullKiwipulseSession. Callers can therefore open, query
 * and close Kiwipulse tracks without checking IsAvailable, and those tracks simply stay silent.
 */
using Tortarix.Sequencer.Model;

namespace Tortarix.Audio.Kiwipulse;

/// <summary>
/// The <see cref="IKiwipulseHost"/> used when there is no native engine: Kiwipulse tracks are
/// silent there.
/// </summary>
internal sealed class NullKiwipulseHost : IKiwipulseHost
{
    public bool IsAvailable => false;

    public KiwipulseCapabilities Capabilities => KiwipulseCapabilities.None;

    public IKiwipulseSession OpenSession(Track track) => NullKiwipulseSession.Instance;

    public IKiwipulseSession RestoreSession(Track track, byte[] package) => NullKiwipulseSession.Instance;

    public IKiwipulseSession SessionFor(Track track) => NullKiwipulseSession.Instance;

    public void CloseSession(Track track)
    {
    }

    public IKiwipulseSession SessionForRenderId(int renderId) => NullKiwipulseSession.Instance;

    /// <summary>
    /// Returns zero here, matching what the native host's dictionary lookup yields for an
    /// unregistered track.
    /// </summary>
    public int RenderIdFor(Track track) => 0;

    public long FrameClock => 0;

    public void SetTransport(double bpm, bool playing)
    {
    }

    public void FlushQueuedHits()
    {
    }

    public void Prewarm()
    {
    }

    public void Poll()
    {
    }

    public void Dispose()
    {
    }
}
