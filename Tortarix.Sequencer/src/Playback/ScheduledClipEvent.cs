using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Playback;

/// <summary>One audio-clip start or stop for a track, due on a given tick.</summary>
public readonly record struct ScheduledClipEvent(long Tick, Track Track, ClipEvent Event);
