using System.Collections.Immutable;
using Tortarix.Generative.Genres;
using Tortarix.Sequencer.Drums;

namespace Tortarix.Generative.Groove;

/// <summary>
/// One drum voice's rhythmic identity within a main-genre groove style: which voice it is,
/// how many Euclidean hits it starts with, and its fixed rotation and density bias.
/// Produced from <see cref="MainGenreGrooveStyle"/> values.
/// </summary>
public sealed record VoicePlan(
    DrumVoiceRole Role,
    int EuclideanHits,
    int Rotation,
    float DensityBias)
{
    /// <summary>
    /// The <see cref="RhythmSeed"/> equivalent of this plan (drops the <see cref="Role"/> field).
    /// </summary>
    public RhythmSeed Seed => new(EuclideanHits, Rotation, DensityBias);

    /// <summary>
    /// Returns an immutable array of <see cref="VoicePlan"/> values, one per voice declared in
    /// <paramref name="style"/>, with the per-role budget and feel parameters applied.
    /// </summary>
    public static ImmutableArray<VoicePlan> ForStyle(MainGenreGrooveStyle style)
    {
        // Capacity equals the voice count and every voice adds exactly one plan, which
        // MoveToImmutable requires; it throws if the count and capacity differ.
        ImmutableArray<VoicePlan>.Builder builder = ImmutableArray.CreateBuilder<VoicePlan>(style.Voices.Length);
        foreach (DrumVoiceRole voice in style.Voices)
        {
            builder.Add(For(voice, style));
        }

        return builder.MoveToImmutable();
    }

    private static VoicePlan For(DrumVoiceRole role, MainGenreGrooveStyle style)
    {
        // Snare and clap share the style's snare hit count and rotation 4, with the clap slightly
        // less dense. The open hat uses a fixed hit count that ignores the style. Any
        // role not listed falls back to 4 hits, no rotation, bias 0.6.
        return role switch
        {
            DrumVoiceRole.Kick => new VoicePlan(role, style.KickHits, 0, 1.0f),
            DrumVoiceRole.Snare => new VoicePlan(role, style.SnareHits, 4, 1.0f),
            DrumVoiceRole.Clap => new VoicePlan(role, style.SnareHits, 4, 0.9f),
            DrumVoiceRole.HiHatClosed => new VoicePlan(role, style.HatHits, 0, 1.2f),
            DrumVoiceRole.HiHatOpen => new VoicePlan(role, 4, 2, 0.5f),
            DrumVoiceRole.Percussion => new VoicePlan(role, style.HatHits, 0, 1.0f),
            _ => new VoicePlan(role, 4, 0, 0.6f),
        };
    }
}
