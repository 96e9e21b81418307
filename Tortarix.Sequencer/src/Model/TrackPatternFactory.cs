/*
 * Creates an empty section pattern for a track by switching on its track type. Melodic and
 * Generated tracks share the plain Pattern, and any type without a case throws
 * InvalidOperationException. Drum tracks take their voices from the track's drum config when it
 * lists at least one; a missing config or empty list falls back to the default kit.
 */
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Wind;

namespace Tortarix.Sequencer.Model;

public static class TrackPatternFactory
{
    public static ITrackPattern CreateFresh(Track track, string name, long lengthTicks) => track.Type switch
    {
        TrackType.Drums => CreateFreshDrumPattern(track, name, lengthTicks),
        TrackType.Melodic or TrackType.Generated => new Pattern(name, lengthTicks),
        TrackType.Guitar => new GuitarSectionPattern(name, lengthTicks),
        TrackType.Wind => new WindPattern(name, lengthTicks),
        TrackType.BowedStrings => new BowedStringsPattern(name, lengthTicks),
        TrackType.AudioClip => new AudioClipPattern(name, lengthTicks),
        TrackType.Voice => new VoicePattern(name, lengthTicks),
        _ => throw new InvalidOperationException($"Track type {track.Type} does not use section patterns.")
    };

    private static DrumPattern CreateFreshDrumPattern(Track track, string name, long lengthTicks)
    {
        var config = track.GetConfig<DrumTrackConfig>();
        DrumPattern pattern;
        if (config?.Voices is { Count: > 0 } voices)
        {
            pattern = new DrumPattern([.. voices]);
            pattern.Name = name;
        }
        else
        {
            pattern = DrumPattern.DefaultKit(name);
        }

        // Set after both branches, because DefaultKit takes only a name and so needs the length
        // applied here.
        pattern.LengthTicks = lengthTicks;
        return pattern;
    }
}
