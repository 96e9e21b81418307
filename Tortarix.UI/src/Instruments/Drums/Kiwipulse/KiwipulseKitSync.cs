using Tortarix.Audio.Kiwipulse;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Drums.Kiwipulse;

/// <summary>
/// Keeps a Kiwipulse drum track's voices in step with its session's kit: one lane per kit drum,
/// on the drum's note, so the patterns play the kit's pads. A kit is read once per session and kit
/// generation.
/// </summary>
public sealed class KiwipulseKitSync
{
    /// <summary>The session and kit generation last taken over, per track id.</summary>
    private readonly Dictionary<string, (IKiwipulseSession Session, uint Generation)> _taken = [];

    /// <summary>
    /// Takes the session's kit into the track's drum config and rebuilds every drum pattern of the
    /// track for it (hits carry over by role). True when the voices changed.
    /// </summary>
    public bool Sync(Track track, IKiwipulseSession session)
    {
        if (!session.HasKit) return false;
        uint generation = session.KitGeneration;
        if (_taken.TryGetValue(track.Id, out var taken) && taken == (session, generation)) return false;
        _taken[track.Id] = (session, generation);

        var voices = session.Drums.Select(d => new DrumVoice(RoleOf(d), d.MidiNote, d.Name)).ToList();
        var config = track.GetConfig<DrumTrackConfig>() ?? new DrumTrackConfig();
        if (voices.Count == 0 || config.Voices.SequenceEqual(voices)) return false;

        config.Voices.Clear();
        config.Voices.AddRange(voices);
        track.SetConfig(config);
        foreach (var placement in track.Placements)
        {
            // Each pattern gets its own voice array: a pattern keeps the array it is given.
            if (placement.Pattern is DrumPattern pattern)
                placement.Pattern = pattern.RebuildWithVoices(voices.ToArray());
        }
        return true;
    }

    /// <summary>The role a kit drum plays, read from its name and machine; Percussion when neither tells.</summary>
    private static DrumVoiceRole RoleOf(KiwipulseDrum drum)
    {
        string name = (drum.Name + " " + drum.Machine).ToLowerInvariant();
        if (name.Contains("kick")) return DrumVoiceRole.Kick;
        if (name.Contains("snare")) return DrumVoiceRole.Snare;
        if (name.Contains("hat")) return name.Contains("open") ? DrumVoiceRole.HiHatOpen : DrumVoiceRole.HiHatClosed;
        if (name.Contains("tom"))
            return name.Contains("high") ? DrumVoiceRole.Tom1 : name.Contains("low") ? DrumVoiceRole.Tom3 : DrumVoiceRole.Tom2;
        if (name.Contains("clap")) return DrumVoiceRole.Clap;
        if (name.Contains("crash")) return DrumVoiceRole.Crash;
        if (name.Contains("ride")) return DrumVoiceRole.Ride;
        if (name.Contains("rim")) return DrumVoiceRole.Rimshot;
        if (name.Contains("cowbell")) return DrumVoiceRole.Cowbell;
        return DrumVoiceRole.Percussion;
    }
}
