using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Projects.Recommendations;

/// <summary>
/// Orchestrates chord recommendations. Consumes PatternChordDetector for history-based
/// chord detection and applies role/history overlays on top of the functional-harmony baseline.
/// </summary>
internal sealed class ChordRecommendationEngine
{
    private const int MinPatternLength = 2;
    private const double FifthsContourDeadZone = 0.5;

    public List<ChordRecommendation> Recommend(
        RecommendationContext ctx,
        InstrumentTraits traits)
    {
        if (ctx.LastChord == null)
            return new List<ChordRecommendation>();

        var results = ComputeBaseline(ctx, traits);
        // Null means no progression slot applied, and the baseline is kept as it is.
        var harmonicResult = ApplyHarmonicProgression(ctx, results);
        if (harmonicResult != null)
            results = harmonicResult;

        // The detector falls back to the primary pattern only when the track pattern yields no
        // sequence at all, not when the sequence is short.
        var chordHistory = PatternChordDetector.DetectChordSequence(ctx.TrackPattern, ctx.Key)
            ?? PatternChordDetector.DetectChordSequence(ctx.PrimaryPattern, ctx.Key);
        if (chordHistory != null && chordHistory.Count >= 3)
            results = ApplyContour(results, chordHistory);

        // Harmonic Focus Gravity: nudge chords sharing the anchor's root up to Ideal.
        var anchorRoot = ctx.AnchorChord;
        // Gravity is skipped when the last chord already is the anchor chord.
        if (anchorRoot != null && !ChordEquals(anchorRoot, ctx.LastChord))
            results = ApplyAnchorGravity(results, anchorRoot);

        // Continuation runs last, so its promotion lands at the front after contour and gravity
        // have sorted the list.
        results = ApplyContinuation(results, chordHistory, ctx, traits);

        return results;
    }

    /// <summary>
    /// Promotes chords with the same root as the anchor to top ranking.
    /// </summary>
    private static List<ChordRecommendation> ApplyAnchorGravity(
        List<ChordRecommendation> results, Chord anchor)
    {
        var anchorRoot = anchor.Root;

        var promoted = new List<ChordRecommendation>(results.Count);
        foreach (var r in results)
        {
            if (r.Rating == SuggestionRating.Neutral && r.Chord.Root == anchorRoot)
            {
                promoted.Add(r with { Rating = SuggestionRating.Good });
            }
            else
            {
                promoted.Add(r);
            }
        }
        // Ties on rating are ordered by root so that the result order is deterministic.
        promoted.Sort((a, b) =>
        {
            int c = a.Rating.CompareTo(b.Rating);
            return c != 0 ? c : a.Chord.Root.CompareTo(b.Chord.Root);
        });
        return promoted;
    }

    /// <summary>
    /// Detects repetition or common progressions in chord history and promotes the
    /// likely next chord to Ideal. Scaled by section role — calmer sections
    /// run the pattern out longer before suggesting a variation.
    /// </summary>
    private static List<ChordRecommendation> ApplyContinuation(
        List<ChordRecommendation> results,
        List<Chord>? chordHistory,
        RecommendationContext ctx,
        InstrumentTraits traits)
    {
        if (chordHistory == null || chordHistory.Count < 2)
            return results;
        // Histories of exactly 2 chords skip repeat detection and go straight to the
        // common-progression check.
        if (chordHistory.Count >= 3)
        {
            var continuation = DetectContinuation(chordHistory);
            if (continuation != null)
            {
                float repeatRate = GetContinuationRate(ctx.Role);
                if (ShouldContinue(chordHistory.Count, repeatRate))
                {
                    return PromoteChord(results, continuation, SuggestionRating.Good);
                }
                // Variation: the expected chord drops to Fit, the variation goes first as Ideal
                var altVariation = PickVariation(continuation, ctx.Key, traits);
                if (altVariation != null)
                    return PromoteChord(
                        PromoteChord(results, continuation, SuggestionRating.Neutral),
                        altVariation, SuggestionRating.Good);
                return PromoteChord(results, continuation, SuggestionRating.Good);
            }
        }
        // Fallback: common progression
        var commonNext = PatternChordDetector.DetectCommonProgression(
            chordHistory, ctx.Key, null);
        if (commonNext != null)
            return PromoteChord(results, commonNext, SuggestionRating.Good);
        return results;
    }

    /// <summary>
    /// Signed-fifths contour analysis: computes whether recent chord movement
    /// is ascending (positive) or descending (negative) and promotes matching
    /// candidates to Ideal, demotes contradicting ones to Fit.
    /// </summary>
    private static List<ChordRecommendation> ApplyContour(
        List<ChordRecommendation> results,
        List<Chord> chordHistory)
    {
        if (chordHistory.Count < 3)
            return results;

        int window = Math.Min(chordHistory.Count, 8);
        double sumSigned = 0;
        int count = 0;
        // This window yields window - 1 steps between consecutive chords. With 8 chords there are
        // 7 steps. The count check further down is defensive, since the caller requires at least 3
        // chords.
        for (int i = chordHistory.Count - window + 1; i < chordHistory.Count; i++)
        {
            sumSigned += SignedFifthsDistance(
                (int)chordHistory[i - 1].Root, (int)chordHistory[i].Root);
            count++;
        }
        if (count == 0) return results;
        double avgSigned = sumSigned / count;

        // A mean under half a fifth per step counts as having no direction, and the ranking is
        // left unchanged.
        if (Math.Abs(avgSigned) < FifthsContourDeadZone)
            return results;

        int lastRoot = (int)chordHistory[^1].Root;
        var adjusted = new List<ChordRecommendation>(results.Count);
        foreach (var r in results)
        {
            int signedDist = SignedFifthsDistance(lastRoot, (int)r.Chord.Root);
            bool dirMatch = (avgSigned > 0 && signedDist > 0) || (avgSigned < 0 && signedDist < 0);
            if (dirMatch && r.Rating == SuggestionRating.Neutral)
                adjusted.Add(r with { Rating = SuggestionRating.Good });
            else if (!dirMatch && signedDist != 0 && r.Rating == SuggestionRating.Good)
                adjusted.Add(r with { Rating = SuggestionRating.Neutral });
            else
                adjusted.Add(r);
        }
        adjusted.Sort((a, b) =>
        {
            int c = a.Rating.CompareTo(b.Rating);
            return c != 0 ? c : a.Chord.Root.CompareTo(b.Chord.Root);
        });
        return adjusted;
    }

    /// <summary>
    /// Follows the planned harmonic progression: promotes the chord of the slot under the
    /// cursor until the track plays one of its tones, then the chord of the following slot.
    /// </summary>
    private static List<ChordRecommendation>? ApplyHarmonicProgression(
        RecommendationContext ctx,
        List<ChordRecommendation> baseline)
    {
        var slots = ctx.HarmonicProgression;
        if (slots == null || slots.Count <= 0)
            return null;
        if (ctx.CursorTick is not long cursorTick)
            return null;

        var active = HarmonicSlot.ActiveSlotAt(slots, cursorTick);
        if (active == null)
            return null;

        var pattern = ctx.TrackPattern as Pattern;
        // When there is no concrete Pattern, the active slot is treated as not yet played, so its
        // chord is promoted.
        if (pattern == null ||
            !pattern.HasChordToneInRange(active.Value.Chord, active.Value.StartTick, active.Value.EndTick))
            return PromoteChord(baseline, active.Value.Chord, SuggestionRating.Good);

        // Past the last slot this returns null, and the baseline is kept rather than re-promoting
        // the active chord.
        var next = HarmonicSlot.NextSlotAfter(slots, active.Value.StartTick);
        if (next == null)
            return null;
        return PromoteChord(baseline, next.Value.Chord, SuggestionRating.Good);
    }

    private static Chord? BuildDiatonicChord(MusicalKey key, int degree)
    {
        if (degree < 1 || degree > key.Scale.DegreeCount) return null;
        return Chord.FromScaleDegree(key.Scale, degree);
    }

    private static bool ChordEquals(Chord a, Chord b) =>
        a.Root == b.Root && a.Quality == b.Quality;

    /// <summary>
    /// Computes the baseline chord recommendation using ChordSuggestionEngine and
    /// applies open-string nudge and distance penalty. Side-effect free.
    /// </summary>
    private static List<ChordRecommendation> ComputeBaseline(
        RecommendationContext ctx,
        InstrumentTraits traits)
    {
        var table = ctx.ChordTransitions
            ?? (ctx.Key.Scale.IsMinor
                ? ChordSuggestionEngine.MinorTable
                : ChordSuggestionEngine.MajorTable);
        var roots = ChordSuggestionEngine.Rate(ctx.Key, ctx.LastChord!, table);
        int currentDegree = RecommenderHelpers.FindDegree(ctx.Key, ctx.LastChord!.Root);

        // 1) Open-string nudge: promote Fit → Ideal for open-string-friendly roots
        if (traits.OpenStringRoots.Count > 0)
        {
            // ToList snapshots the entries, so assigning into roots during the loop does not
            // modify the collection being enumerated.
            foreach (var (root, rating) in roots.ToList())
            {
                if (rating == SuggestionRating.Neutral &&
                    traits.OpenStringRoots.Contains((int)root))
                {
                    // The open-string nudge runs before the distance penalty, so a root promoted
                    // here can still be demoted there.
                    roots[root] = SuggestionRating.Good;
                }
            }
        }

        // 2) Distance penalty: demote large jumps
        if (traits.MaxChordRootDistance < 12)
        {
            int lastRoot = (int)ctx.LastChord!.Root;
            foreach (var (root, rating) in roots.ToList())
            {
                if (rating == SuggestionRating.Good &&
                    SemitoneDistance(lastRoot, (int)root) > traits.MaxChordRootDistance)
                {
                    roots[root] = SuggestionRating.Neutral;
                }
            }
        }

        return RecommenderHelpers.ToChordRecommendations(
            roots, ctx.Key, table, currentDegree, ctx.ChordComplexity ?? ChordComplexity.Triads);
    }

    /// <summary>
    /// Finds the longest recurring chord sequence ending at the last chord.
    /// Returns the predicted next chord if a match is found, or null.
    /// </summary>
    private static Chord? DetectContinuation(List<Chord> chords)
    {
        // The pattern length is capped at half the history, so an earlier occurrence can fit
        // wholly before the suffix. Longer patterns are tried first, and the first match found
        // wins.
        for (int patLen = chords.Count / 2; patLen >= 2; patLen--)
        {
            int suffixStart = chords.Count - patLen;
            int maxStart = chords.Count - patLen;
            // The search start stops at suffixStart - patLen, so a candidate never overlaps the
            // suffix it is compared with. That makes nextIdx at most suffixStart, which is always
            // a valid index.
            for (int searchStart = 0; searchStart <= maxStart - patLen; searchStart++)
            {
                if (MatchesAt(chords, searchStart, suffixStart, patLen))
                {
                    int nextIdx = searchStart + patLen;
                    if (nextIdx < chords.Count)
                        return chords[nextIdx];
                }
            }
        }
        return null;
    }

    private static float GetContinuationRate(SectionRole role) => role switch
    {
        SectionRole.Breakdown => 0.95f,
        SectionRole.Outro => 0.9f,
        SectionRole.Verse => 0.85f,
        SectionRole.Intro => 0.8f,
        SectionRole.Transition => 0.8f,
        SectionRole.Chorus => 0.7f,
        SectionRole.Bridge => 0.5f,
        SectionRole.Drop => 0.3f,
        _ => 0.8f,
    };

    private static bool MatchesAt(List<Chord> chords, int a, int b, int length)
    {
        for (int i = 0; i < length; i++)
        {
            if (!ChordEquals(chords[a + i], chords[b + i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Picks a diatonic variation of the predicted chord based on quality.
    /// For major-family chords: a third below (I->vi).
    /// For minor-family chords: a third above (i->III).
    /// Falls back to neighbouring degrees, preferring open-string-friendly roots.
    /// </summary>
    private static Chord? PickVariation(Chord expected, MusicalKey key, InstrumentTraits traits)
    {
        int expectedDegree = RecommenderHelpers.FindDegree(key, expected.Root);
        if (expectedDegree < 1) return null;

        int primary;
        bool isMajorFamily = expected.Quality
            is ChordQuality.Major or ChordQuality.Major7;
        if (isMajorFamily)
            primary = WrapDegree(expectedDegree + 5); // third below (I->vi)
        else
            primary = WrapDegree(expectedDegree - 5); // third above (i->III)

        var primaryChord = BuildDiatonicChord(key, primary);
        // The variation is rejected if it rebuilds the same chord as the expected one. Otherwise
        // the variation and the expected chord would collapse together in PromoteChord.
        if (primaryChord != null && !ChordEquals(primaryChord, expected))
            return primaryChord;

        var up = BuildDiatonicChord(key, WrapDegree(expectedDegree + 1));
        var down = BuildDiatonicChord(key, WrapDegree(expectedDegree - 1));
        if (traits.OpenStringRoots.Count > 0)
        {
            if (up != null && !ChordEquals(up, expected) &&
                traits.OpenStringRoots.Contains((int)up.Root))
                return up;
            if (down != null && !ChordEquals(down, expected) &&
                traits.OpenStringRoots.Contains((int)down.Root))
                return down;
        }
        if (up != null && !ChordEquals(up, expected)) return up;
        if (down != null && !ChordEquals(down, expected)) return down;
        return null;
    }

    private static List<ChordRecommendation> PromoteChord(
        List<ChordRecommendation> results, Chord chord, SuggestionRating rating)
    {
        // The promoted chord is always placed first, even when it was absent from the results. Any
        // earlier entry equal by root and quality is dropped, so the list grows by at most one.
        // Roman stays null when the chord was not already present.
        var promoted = new List<ChordRecommendation>(results.Count + 1);
        string? roman = null;
        foreach (var r in results)
        {
            if (ChordEquals(r.Chord, chord)) { roman = r.Roman; break; }
        }
        promoted.Add(new ChordRecommendation(chord, rating, roman));
        foreach (var r in results)
        {
            if (!ChordEquals(r.Chord, chord))
                promoted.Add(r);
        }
        return promoted;
    }

    /// <summary>
    /// Signed-fifths position: maps chromatic pitch class to a 0..11 ring
    /// where adjacent positions are a perfect fifth apart (wraps).
    /// </summary>
    private static readonly Dictionary<int, int> FifthsPosition = new()
    {
        [0] = 0, [7] = 1, [2] = 2, [9] = 3, [4] = 4, [11] = 5,
        [6] = 6, [1] = 7, [8] = 8, [3] = 9, [10] = 10, [5] = 11
    };

    private static int SemitoneDistance(int a, int b)
    {
        int d = Math.Abs(a - b) % 12;
        return Math.Min(d, 12 - d);
    }

    private static bool ShouldContinue(int chordCount, float rate)
    {
        // Higher rate → more likely to run the pattern out before suggesting variation.
        // At rate=0.5, suggest variation every 2nd repetition.
        // At rate=0.9, suggest variation every 10th repetition.
        int periodLen = Math.Max(2, (int)Math.Round(1.0 / (1.0 - rate)));
        // The decision depends only on the current history length, so the same history always
        // gives the same answer. It is not random.
        return chordCount % periodLen != 0;
    }

    private static int SignedFifthsDistance(int fromRoot, int toRoot)
    {
        // The % 12 keeps the lookup inside the 0..11 keys of FifthsPosition. This only holds for
        // non-negative roots, since a negative root has no key.
        int from = FifthsPosition[fromRoot % 12];
        // Fifths ring positions run 0..11, so a raw delta lies in -11..11. Folding it into -6..6
        // takes the short way round the circle: for example, positions 1 to 11 give a delta of 10,
        // which becomes -2. A tritone stays at +6 and never becomes -6.
        int delta = FifthsPosition[toRoot % 12] - from;
        if (delta > 6) delta -= 12;
        if (delta < -6) delta += 12;
        return delta;
    }

    /// <summary>
    /// This maps any integer onto 1..7. The + 7 corrects C#'s negative remainder. For example, 0
    /// becomes 7 and 8 becomes 1. The value is fixed at seven degrees whatever
    /// key.Scale.DegreeCount is, and BuildDiatonicChord rejects degrees outside the scale.
    /// </summary>
    private static int WrapDegree(int degree) => ((degree - 1) % 7 + 7) % 7 + 1;
}
