using Tortarix.Sequencer.Midi;
namespace Tortarix.Sequencer.Guitar;
using Articulation = Tortarix.Sequencer.Midi.Articulation;

/// <summary>
/// Maps a guitar/bass articulation tag to a MIDI <see cref="Articulation"/> and answers
/// whether a <see cref="SustainMode"/> holds notes. Pure -- no device dependency,
/// testable in isolation.
/// </summary>
public static class TechniqueResolver
{
    /// <summary>
    /// Resolve a guitar/bass articulation tag into the MIDI articulation for
    /// <paramref name="technique"/>. Tags not mapped below fall back to
    /// <see cref="Articulation.Sustain"/>.
    /// </summary>
    public static Articulation Resolve(GuitarBassArticulation technique) => technique switch
    {
        // Damping family -- interactive damping, incl. percussive palm slap.
        GuitarBassArticulation.PalmMute or
        GuitarBassArticulation.PalmMuteUp or
        GuitarBassArticulation.PalmMuteDown or
        GuitarBassArticulation.Muted
            => Articulation.Mute,

        // Classic pluck-and-slap technique.
        GuitarBassArticulation.Slap
            => Articulation.Slap,

        // Natural vs. artificial harmonic.
        GuitarBassArticulation.NaturalHarmonic or
        GuitarBassArticulation.ArtificialHarmonic or
        GuitarBassArticulation.PinchHarmonic
            => Articulation.Harmonic,

        // Slide up / slide down. Aggregate (SlideUpDown = 14) deliberately excluded --
        // a step that must slide BOTH directions can't be a single articulation.
        GuitarBassArticulation.SlideUp
            => Articulation.SlideUp,
        GuitarBassArticulation.SlideDown
            => Articulation.SlideDown,

        // Legato (legato slide, hammer, pull).
        GuitarBassArticulation.HammerOn or
        GuitarBassArticulation.PullOff or
        GuitarBassArticulation.Legato
            => Articulation.Legato,

        // Pitch bends.
        GuitarBassArticulation.Bend or
        GuitarBassArticulation.PreBend or
        GuitarBassArticulation.BendRelease
            => Articulation.Bend,

        // None / Unknown / Other, and anything not pinned by the mapping above.
        _ => Articulation.Sustain,
    };

    /// <summary>
    /// Whether a per-string step's pitch keeps sounding past its own step and only yields
    /// to the next step <em>on that same string</em> when that one fires.
    /// </summary>
    public static bool HoldsPastNextStep(SustainMode sustain) => sustain == SustainMode.Hold;
}
