/*
 * Holds arrangement scripts as raw string constants, each an on source_note handler that emits
 * notes relative to the master note's pitch, beat, length and velocity.
 */
namespace Tortarix.Generative.Generated;

/// <summary>
/// The arrangement scripts this codebase currently ships, by name.
/// </summary>
internal static class ScriptLibrary
{
    /// <summary>
    /// Each master note yields one note an octave up at half velocity, so pitch 60 at velocity 100
    /// becomes 72 at 50.
    /// </summary>
    public const string OctaveShimmer = """
        # Atmosphere: a soft shimmer one octave above each note the master plays.
        on source_note
            emit_note(source_pitch + 12, source_beat, source_length, source_velocity * 0.5)
        end
        """;

    // Deliberately NOT a plain `source_pitch + 12`: `place_open` moves the shimmer
    // into a register the rest of the mix leaves open.
    public const string OpenShimmer = """
        # A shimmer an octave up — moved into a register the rest of the mix leaves open,
        # so it adds air instead of piling onto an octave that is already full.
        on source_note
            var pitch = place_open(source_pitch + 12)
            emit_note(pitch, source_beat, source_length, source_velocity * 0.5)
        end
        """;

    /// <summary>
    /// Seven semitones up at 0.6 velocity, so pitch 60 gives 67.
    /// </summary>
    public const string FifthAbove = """
        # A fifth above each master note (7 semitones up).
        on source_note
            emit_note(source_pitch + 7, source_beat, source_length, source_velocity * 0.6)
        end
        """;

    /// <summary>
    /// Pitch 60 at velocity 100 yields 72 at 50 and 84 at 35, so the higher layer is the softer
    /// one.
    /// </summary>
    public const string OctaveStack = """
        # Two octaves stacked above each master note for a wide, airy doubling.
        on source_note
            emit_note(source_pitch + 12, source_beat, source_length, source_velocity * 0.5)
            emit_note(source_pitch + 24, source_beat, source_length, source_velocity * 0.35)
        end
        """;

    /// <summary>
    /// Adds one to source_beat, so a note on beat 2 echoes on beat 3 at 0.4 velocity.
    /// </summary>
    public const string DelayedEcho = """
        # An echo a fifth above, one beat later and softer.
        on source_note
            emit_note(source_pitch + 7, source_beat + 1, source_length, source_velocity * 0.4)
        end
        """;
}
