using Tortarix.Core.Effects;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Playback;

/// <summary>
/// A pending note release, with the per-note effect slots and automation lanes to restore once its
/// tail elapses. Both lists default to null, meaning nothing to revert; EngineAutoOff is false
/// unless the release came from a Trigger's Duration mode.
/// </summary>
public readonly record struct PendingNoteOff(
    /// <summary>Tick on which the NoteOff was scheduled; used to match against a retrigger NoteOn on the same tick.</summary>
    long Tick,
    Track Track,
    int MidiNote,
    /// <summary>The per-note effect slots to revert when this note's tail elapses. Null if no automation.</summary>
    IReadOnlyList<AudioEffectSlot>? SlotsToRevert = null,
    /// <summary>Automation lanes to revert when this note's tail elapses, restoring each to its base value (host-only).</summary>
    IReadOnlyList<AutomationLane>? AutomationLanes = null,
    /// <summary>True for an engine-generated Note Off from a Trigger's Duration mode (delivered to a
    /// <see cref="Tortarix.Core.Effects.ITriggerAudioEffect"/> rather than the note's sounding engine).</summary>
    bool EngineAutoOff = false);
