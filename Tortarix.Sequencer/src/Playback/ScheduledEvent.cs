using Tortarix.Core.Effects;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Playback;

/// <summary>
/// One MIDI event for a track, due on a given tick, optionally carrying per-note effect overrides
/// resolved from the pattern.
/// </summary>
public readonly record struct ScheduledEvent(
    long Tick,
    Track Track,
    MidiEvent Event,
    /// <summary>Per-note effect override resolved from the pattern. Null means the track-level chain (Session 9).</summary>
    IReadOnlyList<NoteEffectOverride>? EffectOverrides = null);
