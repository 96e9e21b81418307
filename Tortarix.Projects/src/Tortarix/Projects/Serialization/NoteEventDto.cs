/*
 * Immutable note record for serialization: pitch, start and length in ticks, and velocity, plus
 * optional articulation and a manual-velocity flag.
 */
using Tortarix.Projects.Serialization;
using Tortarix.Projects.Serialization.TrackSections;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization;

internal record NoteEventDto(
    int MidiNote,
    long StartTick,
    long DurationTicks,
    float Velocity,
    string? Articulation = null,
    bool VelocityManual = false);
