/*
 * Declares the serialized shapes of a chord event, which can flag a single note, and of a harmonic
 * chord slot.
 */
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization;

internal record ChordEventDto(int Root, string Quality, long StartTick,
    long DurationTicks, bool IsSingleNote = false);

internal record ChordSlotDto(int Root, string Quality, long StartTick,
    long DurationTicks);
