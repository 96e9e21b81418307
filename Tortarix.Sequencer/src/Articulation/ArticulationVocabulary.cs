using System.Collections.Generic;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// Per-family articulation grid vocabulary.
/// </summary>
/// <remarks>
/// Decides which articulation values a family's grid offers on its articulation lane.
/// </remarks>
public static class ArticulationVocabulary
{
    private static readonly IReadOnlyList<Midi.Articulation> Keys =
    [
        Midi.Articulation.Sustain,
        Midi.Articulation.Legato,
        Midi.Articulation.Mute,
    ];

    private static readonly IReadOnlyList<Midi.Articulation> GuitarBass =
    [
        Midi.Articulation.Sustain,
        Midi.Articulation.Mute,
        Midi.Articulation.SlideUp,
        Midi.Articulation.SlideDown,
        Midi.Articulation.Bend,
        Midi.Articulation.Legato,
        Midi.Articulation.Harmonic,
        Midi.Articulation.FretNoise,
        Midi.Articulation.Slap,
    ];

    private static readonly IReadOnlyList<Midi.Articulation> Strings =
    [
        Midi.Articulation.Sustain,
        Midi.Articulation.Legato,
        Midi.Articulation.Mute,
        Midi.Articulation.Pizzicato,
        Midi.Articulation.ColLegno,
        Midi.Articulation.Harmonic,
        Midi.Articulation.Tremolo,
        Midi.Articulation.SulTasto,
        Midi.Articulation.SulPonticello,
        Midi.Articulation.SlideUp,
        Midi.Articulation.SlideDown,
    ];

    private static readonly IReadOnlyList<Midi.Articulation> Wind =
    [
        Midi.Articulation.Sustain,
        Midi.Articulation.Legato,
        Midi.Articulation.Subtone,
        Midi.Articulation.Flutter,
        Midi.Articulation.SlideUp,
        Midi.Articulation.SlideDown,
    ];

    /// <param name="family">The track's authored articulation family.</param>
    /// <returns>The values that family's grid lane offers, in its picker order.</returns>
    /// <remarks>
    /// Unknown families fall back to the Keys list.
    /// </remarks>
    public static IReadOnlyList<Midi.Articulation> ForFamily(ArticulationFamily family) =>
        family switch
        {
            ArticulationFamily.Keys => Keys,
            ArticulationFamily.GuitarBass => GuitarBass,
            ArticulationFamily.Strings => Strings,
            ArticulationFamily.Wind => Wind,
            _ => Keys,
        };

    /// <summary>
    /// The family a grid pick writes: the track's authored family property, else the
    /// inference from its TrackType.
    /// </summary>
    /// <param name="track">The grid's active track.</param>
    /// <returns>Its family under the authored-first rule.</returns>
    public static ArticulationFamily ResolveFamily(Track track)
    {
        // A track with no property bag goes straight to the inference from its type.
        TrackPropertyBag? bag = track.PropertiesOrNull;
        // An authored family takes priority over the track type, even when the two do not match.
        if (bag != null && bag.TryGet(TrackProperties.ArticulationFamily, out ArticulationFamily authored))
        {
            return authored;
        }

        return InferFromTrackType(track.Type);
    }

    /// <summary>
    /// Infers the articulation family from the track type:
    /// Guitar → GuitarBass; BowedStrings → Strings; Wind → Wind; anything else → Keys.
    /// </summary>
    /// <param name="type">The track's voice type.</param>
    /// <returns>The inferred articulation family.</returns>
    public static ArticulationFamily InferFromTrackType(TrackType type) =>
        type switch
        {
            TrackType.Guitar => ArticulationFamily.GuitarBass,
            TrackType.BowedStrings => ArticulationFamily.Strings,
            TrackType.Wind => ArticulationFamily.Wind,
            _ => ArticulationFamily.Keys,
        };
}
