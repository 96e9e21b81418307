using Tortarix.Audio.Effects;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;

namespace Tortarix.UI.Core.Services;

/// <summary>
/// Fires a track's Sidekick effect each time a note plays on the track chosen as its trigger
/// (<see cref="TrackProperties.SidekickDrumTriggerSource"/>, set in the effect strip).
/// </summary>
internal sealed class SidekickTriggerService
{
    public SidekickTriggerService(PlaybackSequencer sequencer, AudioEffectService effects)
    {
        sequencer.OnNoteFired = (source, _) =>
        {
            foreach (var consumer in sequencer.Tracks)
            {
                if (consumer.NativeTrackId > 0 && consumer.PropertiesOrNull is { } props
                    && props.Get<string>(TrackProperties.SidekickDrumTriggerSource, "") == source.Id)
                    effects.TriggerSidekick(consumer.NativeTrackId);
            }
        };
    }
}
