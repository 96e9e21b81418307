using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Playback;

/// <summary>
/// How the playback engine reaches an audio-clip voice: load once, play on
/// demand, stop.
/// </summary>
public interface IAudioClipOutput
{
    /// <summary>
    /// Loads the clip at <paramref name="path"/> and returns an opaque clip id.
    /// </summary>
    int LoadClip(string path);

    /// <summary>
    /// Starts one playback of <paramref name="clipId"/> on <paramref name="trackId"/>.
    /// </summary>
    void StartClip(int trackId, int clipId, in ClipPlayback playback);

    /// <summary>
    /// Stops every clip this output currently has playing, regardless of track.
    /// </summary>
    void StopAllClips();

    /// <summary>
    /// Stops <paramref name="clipId"/> on <paramref name="trackId"/> with a fade
    /// of <paramref name="fadeMs"/> along <paramref name="curve"/>.
    /// </summary>
    void StopClip(int trackId, int clipId, float fadeMs, FadeCurve curve);
}
