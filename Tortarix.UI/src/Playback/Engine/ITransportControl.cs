using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Playback.Engine;

/// <summary>The big playback buttons' surface on the engine — the StudioWindow and the SessionComposer's Song step each bind their little Play/Stop columns to it.</summary>
internal interface ITransportControl
{
    bool IsPlaying { get; }

    /// <summary>
    /// The sign of direction picks whether to jump to the next or the previous section.
    /// </summary>
    void SkipSection(int direction);

    void Stop();

    void TogglePlayPause();

    /// <summary>
    /// A stopAtTick of 0 means play to the end, as in GetStopAtTick.
    /// </summary>
    void ToggleTrackSolo(Track track, long fromTick = 0, long stopAtTick = 0);

    /// <summary>Multi-target solo — LCD / I-O ⍡ buttons, Guitar's S key. Silences every track not in <paramref name="tracks"/>; a second press turns the solo off and the pre-solo mute set returns. All-armed reads as off, so the press unmutes the set instead of entering a silent solo.</summary>
    void ToggleTracksSolo(IReadOnlyList<Track> tracks, long fromTick = 0, long stopAtTick = 0);

    /// <summary>Seamless-loop audition of the given track. Starts playback at the selection's left edge and wraps at its right edge — the active track loops, its siblings still play along, nothing unmutes and no anchor is recorded, so every other player's wrap keeps running. Reuses the toggle button's flash, auto-stop and phase-start plumbing.</summary>
    void ToggleAuditionLoop(Track track, long fromTick, long loopLengthTicks);
}
