using System;
using System.Collections.Immutable;
using Tortarix.Generative.Genres;
using Tortarix.Genre;
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Composed;

/// <summary>
/// Realises a section's harmonic-role grid as the concrete chord sequence it will be voiced
/// as: each role is turned into a diatonic degree drawn at random from a small role-appropriate
/// pool, biased towards degrees the previous chord transitions well into, and the chosen
/// degree is built into a triad — or a seventh where the profile's own vocabulary asks for one.
/// </summary>
/// <para>
/// Scoped to the composed-section API on purpose: this is what makes harmonic role an authored
/// thing rather than an emergent one, without changing what <c>StructuralTemplates</c> have
/// always produced.
/// </para>
public static partial class RoleRealizer
{
    /// <summary>
    /// Degrees are 1-based. Earlier entries carry no priority here, because ChooseDegree makes its
    /// choice from the transition scores and the temperature.
    /// </summary>
    private static readonly int[] TonicPool = { 1 };
    private static readonly int[] TonicSubstitutePool = { 6, 3 };
    private static readonly int[] PreDominantPool = { 2, 4 };
    private static readonly int[] SubdominantPool = { 4, 2 };
    private static readonly int[] DominantPool = { 5, 7 };

    /// <summary>
    /// Realises <paramref name="roles"/> into slots starting at <paramref name="startTick"/>,
    /// taking <paramref name="slotTicks"/> each, against the transitions from
    /// <see cref="GenreProfileExtensions.GetChordTransitionTable"/>.
    /// </summary>
    public static ImmutableArray<HarmonicSlot> Realize(
        ImmutableArray<HarmonicRole> roles,
        MusicalKey key,
        GenreProfile profile,
        long startTick,
        long slotTicks,
        float temperature,
        Random random)
    {
        // Without roles or diatonic triads there is no chord to build, so the result is empty
        // rather than an exception.
        if (roles.IsDefaultOrEmpty || key.DiatonicTriads.Length == 0)
        {
            return ImmutableArray<HarmonicSlot>.Empty;
        }

        // Computed once per call, because every slot is scored against the same key and profile.
        ChordTransitionTable transitions = profile.GetChordTransitionTable(key);
        ImmutableArray<ChordQuality> qualities = ResolveQualities(profile);
        var builder = ImmutableArray.CreateBuilder<HarmonicSlot>(roles.Length);

        // Null for the first slot, which gives every candidate a score of zero and so no bias.
        int? previousDegree = null;
        long tick = startTick;
        for (int i = 0; i < roles.Length; i++)
        {
            // The triad count is passed so the chosen degree stays inside the key's degree range.
            int degree = ChooseDegree(roles[i], previousDegree, transitions, key.DiatonicTriads.Length, temperature, random);
            Chord chord = BuildChord(key, degree, qualities);
            builder.Add(new HarmonicSlot(chord, tick, slotTicks));
            previousDegree = degree;
            // Slots are laid end to end: with a start of 0 and 480 ticks each, they begin at 0,
            // 480, 960 and so on.
            tick += slotTicks;
        }

        return builder.MoveToImmutable();
    }

    private static float ScoreDegree(int? previousDegree, int candidateDegree, ChordTransitionTable transitions)
    {
        if (!previousDegree.HasValue)
        {
            return 0f;
        }

        // A good transition scores 1 and a neutral one 0.3. Any degree listed in neither table
        // scores 0.
        if (transitions.GoodTransitions.TryGetValue(previousDegree.Value, out int[]? good))
        {
            foreach (int d in good)
            {
                if (d == candidateDegree)
                {
                    return 1.0f;
                }
            }
        }

        if (transitions.NeutralTransitions.TryGetValue(previousDegree.Value, out int[]? neutral))
        {
            foreach (int d in neutral)
            {
                if (d == candidateDegree)
                {
                    return 0.3f;
                }
            }
        }

        return 0f;
    }

    /// <summary>
    /// An unrecognised role uses the tonic pool, so every role yields at least one candidate.
    /// </summary>
    private static int[] PoolFor(HarmonicRole role) => role switch
    {
        HarmonicRole.T => TonicPool,
        HarmonicRole.TSubst => TonicSubstitutePool,
        HarmonicRole.PreD => PreDominantPool,
        HarmonicRole.S => SubdominantPool,
        HarmonicRole.D => DominantPool,
        _ => TonicPool,
    };

    /// <summary>
    /// A genre's own <see cref="GenreProfile.PreferredChordQualities"/>, falling back to the
    /// main genre's registered default qualities when a hand-built profile leaves its palette
    /// empty — matches how <see cref="HarmonySelector"/> resolves the same fallback.
    /// </summary>
    private static ImmutableArray<ChordQuality> ResolveQualities(GenreProfile profile)
    {
        return profile.PreferredChordQualities.IsDefaultOrEmpty
            ? MainGenreChordStyle.For(profile.MainGenre).DefaultQualities
            : profile.PreferredChordQualities;
    }

    /// <summary>
    /// The diatonic chord at <paramref name="degree"/> (1-based), promoted to its seventh
    /// when the profile's vocabulary asks for that exact quality — the triad otherwise, since
    /// <see cref="MusicalKey.DiatonicTriads"/> and <see cref="MusicalKey.DiatonicSevenths"/>
    /// share the same degree-ordered root per index.
    /// </summary>
    private static Chord BuildChord(MusicalKey key, int degree, ImmutableArray<ChordQuality> qualities)
    {
        // Clamping keeps an out-of-range degree on a real chord: degree 0 maps to index 0, and
        // degree 9 in a seven-triad key maps to index 6.
        int index = Math.Clamp(degree, 1, key.DiatonicTriads.Length) - 1;
        Chord triad = key.DiatonicTriads[index];
        if (qualities.IsDefaultOrEmpty)
        {
            return triad;
        }

        Chord seventh = key.DiatonicSevenths[index];
        // The seventh is used only when its exact quality appears in the palette; otherwise the
        // triad is kept.
        return qualities.Contains(seventh.Quality) ? seventh : triad;
    }
}
