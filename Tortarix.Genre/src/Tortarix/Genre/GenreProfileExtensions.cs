/*
 * Extension methods on GenreProfile that resolve musical settings, taking a section's own value
 * first and otherwise the profile's, or a built-in table. BuildChordSkeleton uses
 * ResolveHarmonicRhythm to cut a section into tick slots. DeriveTensionCurve uses IsDefaultArch to
 * decide whether the profile's curve was set explicitly.
 */
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using System.Collections.Immutable;

namespace Tortarix.Genre;

public static class GenreProfileExtensions
{
    /// <summary>
    /// Reference curve that IsDefaultArch compares against; a profile curve matching it counts as
    /// not set.
    /// </summary>
    private static readonly ImmutableArray<float> DefaultArch = [0.3f, 0.8f, 0.6f, 0.2f];

    public static ChordTransitionTable GetChordTransitionTable(this GenreProfile profile, MusicalKey key)
    {
        // Minor keys take the minor table and major keys the major one; a null profile table falls
        // back to the matching ChordSuggestionEngine table.
        return (key.Scale.IsMinor ? profile.MinorChordTransitions : profile.MajorChordTransitions)
               ?? (key.Scale.IsMinor ? ChordSuggestionEngine.MinorTable : ChordSuggestionEngine.MajorTable);
    }

    public static GroovePattern? ResolveGroove(this GenreProfile profile, SectionDefinition? section = null)
    {
        // When the section names a template, only that name is searched, so an unknown name gives
        // null and does not fall back to the first groove.
        if (section?.GrooveTemplateName is string gt)
            return profile.GrooveTemplates.FirstOrDefault(g => g.Name == gt);
        return profile.GrooveTemplates.IsEmpty ? null : profile.GrooveTemplates[0];
    }

    public static float? ResolveHarmonicRhythm(this GenreProfile profile, SectionDefinition? section = null)
        => section?.HarmonicRhythm ?? profile.HarmonicRhythm;

    public static IEnumerable<HarmonicSlot> BuildChordSkeleton(
        this GenreProfile profile,
        SectionDefinition? section,
        Chord defaultChord,
        long sectionStartTick,
        long sectionLengthTicks)
    {
        float? resolvedRhythm = profile.ResolveHarmonicRhythm(section);
        if (resolvedRhythm == null || resolvedRhythm <= 0f) yield break;
        // Harmonic rhythm is scaled by 480 ticks per unit: 2.0 gives 960-tick slots.
        long slotLen = (long)(resolvedRhythm.Value * 480f);
        // Very small rhythms truncate to 0 (0.001 × 480 = 0.48 → 0); stopping here keeps the loop
        // below from never advancing.
        if (slotLen <= 0) yield break;
        long sectionEnd = sectionStartTick + sectionLengthTicks;
        for (long pos = sectionStartTick; pos < sectionEnd; pos += slotLen)
        {
            // Clips the last slot to the section end: start 0, length 2400 and slot 960 give slots
            // at 0, 960 and 1920, lasting 960, 960 and 480.
            long dur = Math.Min(slotLen, sectionEnd - pos);
            yield return new HarmonicSlot(defaultChord, pos, dur);
        }
    }

    public static int ResolvePhraseLengthBars(this GenreProfile profile, SectionDefinition? section = null)
        => profile.TypicalPhraseLengthBars;

    /// <summary>
    /// A non-null section curve wins outright; otherwise the profile's curve is returned unchanged.
    /// </summary>
    public static ImmutableArray<float> ResolveTensionCurve(this GenreProfile profile, SectionDefinition? section = null)
        => section?.PhraseTensionCurve ?? profile.PhraseTensionCurve;

    public static MelodyRatingTable ToMelodyRatingTable(this GenreProfile profile)
        => new MelodyRatingTable(profile.MaxGoodMelodyInterval, profile.AllowChromaticNeighbors);

    public static ImmutableArray<float> DeriveTensionCurve(this GenreProfile profile, ImmutableArray<float> baseCurve)
    {
        // Respect explicit overrides
        if (!profile.PhraseTensionCurve.IsDefaultOrEmpty && !IsDefaultArch(profile.PhraseTensionCurve))
            return profile.PhraseTensionCurve;

        // Derive from contour
        return profile.Contour?.ToLowerInvariant() switch
        {
            "rising" => [0.2f, 0.4f, 0.7f, 0.9f],
            "falling" => [0.9f, 0.7f, 0.4f, 0.2f],
            "wave" => [0.4f, 0.8f, 0.4f, 0.8f],
            "plateau" => [0.5f, 0.5f, 0.5f, 0.5f],
            _ => baseCurve
        };
    }

    /// <summary>
    /// Compares element by element with a tolerance of 0.0001, so an explicitly written [0.3, 0.8,
    /// 0.6, 0.2] also counts as default and gets replaced by the contour-derived curve. A length
    /// mismatch returns false at once.
    /// </summary>
    private static bool IsDefaultArch(ImmutableArray<float> tc)
    {
        if (tc.Length != DefaultArch.Length) return false;
        for (int i = 0; i < tc.Length; i++)
            if (Math.Abs(tc[i] - DefaultArch[i]) > 0.0001f) return false;
        return true;
    }
}
