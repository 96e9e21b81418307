using System.Collections.Immutable;
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Drums;

namespace Tortarix.Generative.Genres;

/// <summary>
/// How a <see cref="MainGenre"/> expects its drums to be made.
///
/// This is <b>interpretation</b>, not capability: <see cref="MainGenreCapabilityProfile"/> says
/// what a genre <i>requires</i>, this says what a genre <i>looks like</i>. A trap hi-hat roll and
/// a ska off-beat hat both stress the same capabilities (subdivision, micro-timing, density) while
/// sounding nothing alike — which is exactly why this lives here and not on the profile.
///
/// The floor values still apply on top: <see cref="GrooveBackbone"/> has a minimum resolution, and
/// asking for more hits than that minimum produces a noisier kit, not a more authentic one.
/// </summary>
public sealed record MainGenreGrooveStyle(
    GrooveBackbone Backbone,
    int KickHits,
    int SnareHits,
    int HatHits,
    float SwingTendency,
    float BaseDensity,
    ImmutableArray<DrumVoiceRole> Voices)
{
    /// <summary>
    /// The plain four-piece kit shared by most genres and by the neutral fallback; entries reuse
    /// one array instead of building their own.
    /// </summary>
    private static readonly ImmutableArray<DrumVoiceRole> StandardKit =
        [DrumVoiceRole.Kick, DrumVoiceRole.Snare, DrumVoiceRole.HiHatClosed, DrumVoiceRole.HiHatOpen];

    /// <summary>
    /// Ride carries the time here, so there are no hats at all.
    /// </summary>
    private static readonly ImmutableArray<DrumVoiceRole> RideKit =
        [DrumVoiceRole.Kick, DrumVoiceRole.Snare, DrumVoiceRole.Ride];

    /// <summary>
    /// Adds a crash to the standard kit for section accents.
    /// </summary>
    private static readonly ImmutableArray<DrumVoiceRole> RockKit =
        [DrumVoiceRole.Kick, DrumVoiceRole.Snare, DrumVoiceRole.HiHatClosed, DrumVoiceRole.HiHatOpen, DrumVoiceRole.Crash];

    /// <summary>
    /// Drops the snare; a shaker and ride fill the upper register instead.
    /// </summary>
    private static readonly ImmutableArray<DrumVoiceRole> PercKit =
        [DrumVoiceRole.Kick, DrumVoiceRole.HiHatClosed, DrumVoiceRole.Ride, DrumVoiceRole.Percussion];

    /// <summary>Anything not listed is rendered as a plain four-on-the-floor.</summary>
    private static readonly MainGenreGrooveStyle Neutral = new(GrooveBackbone.FourOnFloor, 4, 2, 8, 0.55f, 0.6f, StandardKit);

    /// <summary>
    /// Genres missing from this table fall back to Neutral in For, and HasStyle reports false for
    /// them, so adding an entry changes both.
    /// </summary>
    private static readonly Dictionary<MainGenre, MainGenreGrooveStyle> Lookup = new()
    {
        // --- club ----------------------------------------------------------------------
        // Straight quarters, an open hat on the offbeat, and the kick sitting still.
        [MainGenre.House] = new(GrooveBackbone.FourOnFloor, 4, 2, 8, 0.5f, 0.55f, StandardKit),
        [MainGenre.Techno] = new(GrooveBackbone.FourOnFloor, 4, 0, 8, 0.4f, 0.6f, StandardKit),
        [MainGenre.Trance] = new(GrooveBackbone.FourOnFloor, 4, 2, 16, 0.55f, 0.6f, StandardKit),
        [MainGenre.HipHop] = new(GrooveBackbone.Breakbeat, 4, 2, 16, 0.5f, 0.55f, StandardKit),
        // --- rock family -----------------------------------------------------------------
        [MainGenre.Rock] = new(GrooveBackbone.FourOnFloor, 4, 2, 8, 0.45f, 0.6f, RockKit),
        [MainGenre.Metal] = new(GrooveBackbone.FourOnFloor, 8, 2, 8, 0.3f, 0.7f, RockKit),
        [MainGenre.Jazz] = new(GrooveBackbone.Ride, 4, 2, 8, 0.65f, 0.5f, RideKit),
        // Funk's kick and snare interlock (Syncopated) instead of being locked to a grid.
        [MainGenre.Funk] = new(GrooveBackbone.Syncopated, 4, 2, 16, 0.5f, 0.55f, StandardKit),
        // --- Latin / reggae -----------------------------------------------------------------
        [MainGenre.Reggae] = new(GrooveBackbone.OffBeat, 4, 2, 8, 0.5f, 0.5f, StandardKit),
        [MainGenre.Latin] = new(GrooveBackbone.OffBeat, 8, 2, 8, 0.4f, 0.6f, PercKit),
        // --- everything else -------------------------------------------------------------
        [MainGenre.Pop] = new(GrooveBackbone.FourOnFloor, 4, 2, 8, 0.4f, 0.55f, StandardKit),
        [MainGenre.Dance] = new(GrooveBackbone.FourOnFloor, 4, 2, 8, 0.4f, 0.6f, StandardKit),
        [MainGenre.RAndB] = new(GrooveBackbone.Softened, 4, 2, 8, 0.65f, 0.5f, StandardKit),
        [MainGenre.Soul] = new(GrooveBackbone.Softened, 4, 2, 8, 0.6f, 0.5f, StandardKit),
        [MainGenre.Gospel] = new(GrooveBackbone.Syncopated, 4, 2, 8, 0.55f, 0.55f, StandardKit),
        [MainGenre.World] = new(GrooveBackbone.Syncopated, 4, 2, 8, 0.4f, 0.55f, PercKit),
    };

    /// <summary>
    /// Never returns null: an unlisted genre gets the shared Neutral instance, so callers cannot
    /// tell a fallback apart without HasStyle.
    /// </summary>
    public static MainGenreGrooveStyle For(MainGenre mainGenre) =>
        Lookup.TryGetValue(mainGenre, out var style) ? style : Neutral;

    /// <summary>Whether a genre has consciously-authored drums, rather than the neutral fallback.</summary>
    public static bool HasStyle(MainGenre mainGenre) => Lookup.ContainsKey(mainGenre);
}
