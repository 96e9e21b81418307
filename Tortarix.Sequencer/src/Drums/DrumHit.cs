/*
 * Immutable value for one drum step hit: voice, step, per-step modifiers, note and optional sound.
 */
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Drums;

public readonly record struct DrumHit(
    int Voice,
    int Step,
    byte Probability,
    sbyte MicroTiming,
    byte Ratchet,
    DrumStepCondition Condition,
    NoteEvent Note,
    DrumStepSound? Sound = null);
