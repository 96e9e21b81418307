/*
 * Ranks candidate next chords after the context's last chord. Base ratings come from a chord
 * transition table, adjusted for the instrument's open-string roots and its limit on root
 * distance. A fixed chain of passes then rewrites the list, each taking the previous result and
 * returning a new one: the harmonic plan, the direction of root motion around the circle of
 * fifths, the anchor chord, and finally a repeated or known progression in the chord history.
 * Passes that promote one chord move it to the head of the list, while the anchor and direction
 * passes re-sort by rating and then by root. Because the progression pass runs last, any chord it
 * picks comes out first.
 */
using Tortarix.Genre.Model;
using Tortarix.Projects.Recommendations;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Model
{
    internal sealed class ChordRecommender
    {
        /// <summary>
        /// ApplyProgression needs at least this many history chords before it tries to find a
        /// repeat or a known progression.
        /// </summary>
        private const int MinHistoryLength = 2;
        /// <summary>
        /// Minimum absolute average fifths step for the history to count as moving in one
        /// direction; an average of 0.4 is ignored, while 0.5 or more is acted on.
        /// </summary>
        private const double ConsensusThreshold = 0.5;

        public List<ChordRecommendation> GetChordRecommendations(RecommendationContext ctx, InstrumentTraits traits)
        {
            // Every later pass rates candidates relative to the last chord, so without one there
            // is nothing to rank.
            if (ctx.LastChord is null)
                return new List<ChordRecommendation>();

            var results = RateCandidates(ctx, traits);

            // A non-null plan result replaces the base list outright; a null result means no plan,
            // no cursor or no active slot, and the base ratings stay.
            var sequentialHarmony = ApplyHarmonicPlan(ctx, results);
            if (sequentialHarmony is not null)
                results = sequentialHarmony;

            // The history comes from the track's own pattern first and falls back to the primary
            // pattern only when the track yields no chords; it may still be null, which
            // ApplyProgression tolerates.
            var chordHistory = PatternChordExtractor.ExtractChords(ctx.TrackPattern, ctx.Key)
                            ?? PatternChordExtractor.ExtractChords(ctx.PrimaryPattern, ctx.Key);
            if (chordHistory is not null && chordHistory.Count >= 3)
            {
                results = ApplyDirectionConsensus(results, chordHistory);
            }

            var anchor = ctx.AnchorChord;
            // Only root and quality are compared here, so an anchor equal to the chord just played
            // adds nothing.
            if (anchor is not null && !SameChord(anchor, ctx.LastChord))
            {
                results = ApplyAnchor(results, anchor);
            }

            // Runs last on purpose, so a continuation or cadence chord it promotes sits at the
            // head of the returned list.
            results = ApplyProgression(results, chordHistory, ctx, traits);

            return results;
        }

        /// <summary>
        /// Promotes Acceptable chords whose root matches the anchor chord's root to Ideal.
        /// </summary>
        private static List<ChordRecommendation> ApplyAnchor(
            List<ChordRecommendation> results,
            Chord anchor)
        {
            var anchorRoot = anchor.Root;
            var promoted = new List<ChordRecommendation>(results.Count);
            foreach (var rec in results)
            {
                // Quality is ignored, so any candidate sharing the anchor's root qualifies; Ideal
                // candidates are left as they are.
                if (rec.Rating == SuggestionRating.Acceptable && rec.Chord.Root == anchorRoot)
                {
                    promoted.Add(rec with { Rating = SuggestionRating.Ideal });
                }
                else
                {
                    promoted.Add(rec);
                }
            }

            // Ties on rating are ordered by root, which makes the order depend only on rating and
            // root, whatever order the earlier passes produced.
            promoted.Sort((a, b) =>
            {
                var cmp = a.Rating.CompareTo(b.Rating);
                return cmp != 0 ? cmp : a.Chord.Root.CompareTo(b.Chord.Root);
            });

            return promoted;
        }

        /// <summary>
        /// Promotes the chord that continues a repeated or known progression in the history.
        /// A repeated sequence is sometimes broken by a related chord, depending on the section role.
        /// </summary>
        private static List<ChordRecommendation> ApplyProgression(
            List<ChordRecommendation> results,
            List<Chord>? chordHistory,
            RecommendationContext ctx,
            InstrumentTraits traits)
        {
            // With exactly two chords, no repeat can be found and only the known-progression
            // lookup below applies.
            if (chordHistory is null || chordHistory.Count < MinHistoryLength) return results;

            // Detect a repeated chord sequence in the history
            if (chordHistory.Count >= 3)
            {
                var nextInProgression = FindRepeatedContinuation(chordHistory);
                if (nextInProgression is not null)
                {
                    var target = TargetDeterminism(ctx.Role);
                    // The decision depends only on the history length, so it is deterministic: in
                    // a verse (modulus 5) the pattern is broken at 5, 10, 15 chords and so on.
                    if (FollowsPattern(chordHistory.Count, target))
                    {
                        // Continue the repeated sequence
                        return Promote(results, nextInProgression, SuggestionRating.Ideal);
                    }

                    // Break the pattern with a related chord
                    var modTarget = FindBranchChord(nextInProgression, ctx.Key, traits);

                    // The two nested calls each prepend, so the branch chord ends up first as
                    // Ideal and the continuation second as Acceptable.
                    if (modTarget is not null)
                    {
                        // Branch first as Ideal, continuation still offered as Acceptable
                        return Promote(
                            Promote(results, nextInProgression, SuggestionRating.Acceptable),
                            modTarget,
                            SuggestionRating.Ideal);
                    }

                    // No related chord exists in the key, so the repeated sequence is continued
                    // anyway.
                    return Promote(results, nextInProgression, SuggestionRating.Ideal);
                }
            }

            // Fall back to known progressions
            var cadenceTarget = PatternChordExtractor.PredictNextChord(chordHistory, ctx.Key);
            // Reached when the history has no repeat; PredictNextChord matches scale degrees
            // against the configured progressions.
            if (cadenceTarget is not null)
            {
                return Promote(results, cadenceTarget, SuggestionRating.Ideal);
            }

            return results;
        }

        /// <summary>
        /// Follows the prevailing direction of root motion around the circle of fifths
        /// in recent history: candidates moving the same way are promoted, others demoted.
        /// </summary>
        private static List<ChordRecommendation> ApplyDirectionConsensus(
            List<ChordRecommendation> results,
            List<Chord> chordHistory)
        {
            if (chordHistory.Count < 3) return results;
            // Only the last eight chords are considered, which gives at most seven root movements.
            var window = Math.Min(chordHistory.Count, 8);
            double sum = 0;
            var pairs = 0;

            // Starts one past the window's first chord so each step pairs a chord with its
            // predecessor; with 10 chords, i runs from 3 to 9, giving 7 pairs.
            for (var i = chordHistory.Count - window + 1; i < chordHistory.Count; i++)
            {
                var delta = FifthsDelta((int)chordHistory[i - 1].Root, (int)chordHistory[i].Root);
                sum += delta;
                pairs++;
            }

            if (pairs == 0) return results;
            var avg = sum / pairs;
            if (Math.Abs(avg) < ConsensusThreshold) return results;

            var lastRoot = (int)chordHistory[^1].Root;
            var ranked = new List<ChordRecommendation>(results.Count);

            foreach (var rec in results)
            {
                var delta = FifthsDelta(lastRoot, (int)rec.Chord.Root);
                // Example: history C, G, D has steps +1 and +1 (average 1); from D, candidate A is
                // +1 and aligned, while G is -1 and not.
                var aligned = avg > 0 && delta > 0 || avg < 0 && delta < 0;

                if (aligned && rec.Rating == SuggestionRating.Acceptable)
                {
                    ranked.Add(rec with { Rating = SuggestionRating.Ideal });
                }
                else if (!aligned && delta != 0 && rec.Rating == SuggestionRating.Ideal)
                {
                    // A candidate on the same root as the last chord (delta 0) is never demoted
                    // for direction.
                    ranked.Add(rec with { Rating = SuggestionRating.Acceptable });
                }
                else
                {
                    ranked.Add(rec);
                }
            }

            ranked.Sort((a, b) =>
            {
                var cmp = a.Rating.CompareTo(b.Rating);
                return cmp != 0 ? cmp : a.Chord.Root.CompareTo(b.Chord.Root);
            });

            return ranked;
        }

        /// <summary>
        /// Promotes the chord of the active harmonic slot to Ideal until the track
        /// sounds one of its tones there, then the chord of the next slot.
        /// </summary>
        private static List<ChordRecommendation>? ApplyHarmonicPlan(
            RecommendationContext ctx, List<ChordRecommendation> results)
        {
            var slots = ctx.HarmonicProgression;
            // Returning null rather than the input list tells the caller to keep its own base
            // ratings.
            if (slots is not { Count: > 0 }) return null;
            var cursorTick = ctx.CursorTick;
            if (cursorTick is null) return null;

            var active = HarmonicSlot.ActiveSlotAt(slots, cursorTick.Value);
            if (active is null) return null;

            var track = ctx.TrackPattern as Pattern;
            // Until the track sounds a tone of the active slot's chord inside that slot, the
            // slot's chord is pushed; a track that is not a plain Pattern is treated as not having
            // sounded it yet.
            if (track is null || !track.HasChordToneInRange(
                active.Value.Chord, active.Value.StartTick, active.Value.EndTick))
            {
                return Promote(results, active.Value.Chord, SuggestionRating.Ideal);
            }

            // Once the active slot is satisfied, the following slot's chord is suggested so the
            // player can prepare the next change.
            var next = HarmonicSlot.NextSlotAfter(slots, active.Value.StartTick);
            if (next is null) return null;

            return Promote(results, next.Value.Chord, SuggestionRating.Ideal);
        }

        private static Chord? ChordAtDegree(MusicalKey key, int degree)
        {
            // Guards against degrees from WrapDegree, which assumes seven degrees, that exceed a
            // scale with fewer.
            if (degree < 1 || degree > key.Scale.DegreeCount) return null;
            return Chord.FromScaleDegree(key.Scale, degree);
        }

        /// <summary>
        /// Only root and quality are compared; this equality is used by every pass in this class.
        /// </summary>
        private static bool SameChord(Chord a, Chord b)
            => a.Root == b.Root && a.Quality == b.Quality;

        private static List<ChordRecommendation> RateCandidates(RecommendationContext ctx, InstrumentTraits traits)
        {
            // A context-specific transition table takes priority over the built-in major or minor
            // table chosen by the key's scale.
            var norm = ctx.ChordTransitions
                ?? (ctx.Key.Scale.IsMinor ? ChordSuggestionEngine.MinorTable : ChordSuggestionEngine.MajorTable);

            var ratings = ChordSuggestionEngine.Rate(
                ctx.Key, ctx.LastChord,
                norm);

            var lastRoot = RecommendationBuilder.FindDegree(ctx.Key, ctx.LastChord.Root);

            // Apply instrument-trait post-filter
            if (traits.OpenStringRoots.Count > 0)
            {
                foreach (var (pc, rating) in ratings)
                {
                    // Open-string promotion happens before the distance check below, so an
                    // open-string root farther than the limit is downgraded again.
                    if (rating == SuggestionRating.Acceptable && traits.OpenStringRoots.Contains((int)pc))
                        ratings[pc] = SuggestionRating.Ideal;
                }
            }

            // RootDistance never exceeds 6, so limits from 6 through 11 pass this check but
            // downgrade nothing.
            if (traits.MaxChordRootDistance < 12)
            {
                var lastRootPC = (int)ctx.LastChord.Root;
                foreach (var (pc, rating) in ratings)
                {
                    if (rating == SuggestionRating.Ideal && RootDistance(lastRootPC, (int)pc) > traits.MaxChordRootDistance)
                    {
                        // Downgrade distant roots from Ideal to Acceptable.
                        ratings[pc] = SuggestionRating.Acceptable;
                    }
                }
            }

            return RecommendationBuilder.BuildTransitionRecommendations(ratings, ctx.Key, norm, lastRoot, ctx.ChordComplexity);
        }

        /// <summary>
        /// Finds the longest run of at least two chords at the end of the history that also appears
        /// earlier without overlapping, and returns the chord after that earlier run. Example: for
        /// C G Am F C G, the suffix C G matches positions 0 and 1, so Am is returned. Histories
        /// shorter than four chords always yield null.
        /// </summary>
        private static Chord? FindRepeatedContinuation(List<Chord> history)
        {
            for (var len = history.Count / 2; len >= 2; len--)
            {
                var prefixEnd = history.Count - len;
                var suffixStart = history.Count - len;
                // The earlier run must end at or before the suffix starts; the earliest match
                // wins.
                for (var start = 0; start + len <= prefixEnd; start++)
                {
                    if (!SegmentsMatch(history, start, suffixStart, len))
                        continue;

                    var nextIdx = start + len;
                    if (nextIdx < history.Count)
                        return history[nextIdx];
                }
            }
            return null;
        }

        /// <summary>
        /// Determines the target determinism level (0.0 – 1.0) for chord progression
        /// based on the current structural role. High-energy sections should stay on
        /// the known progression; exploratory sections should shake things up.
        /// </summary>
        private static float TargetDeterminism(SectionRole role) => role switch
        {
            // High energy — follow the pattern.
            SectionRole.Chorus => 0.95f,
            SectionRole.Development => 0.90f,
            SectionRole.Refrain => 0.85f,

            // Moderate — slightly predictable but allow some variety.
            SectionRole.Verse => 0.80f,
            SectionRole.Bridge => 0.80f,
            SectionRole.Outro => 0.70f,

            // Exploratory — shake things up, break the pattern.
            SectionRole.Intro => 0.50f,
            SectionRole.Exposition => 0.30f,
            _ => 0.80f,
        };

        private static bool SegmentsMatch(List<Chord> history, int first, int second, int len)
        {
            for (var i = 0; i < len; i++)
            {
                if (!SameChord(history[first + i], history[second + i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Chooses a chord related to the expected continuation: first the chord five degrees away
        /// in the wrapped seven-degree order, then a neighbouring step chord, preferring one whose
        /// root is an open string. Returns null if the candidate's root is outside the key.
        /// </summary>
        private static Chord? FindBranchChord(Chord candidate, MusicalKey key, InstrumentTraits traits)
        {
            var candidateDegree = RecommendationBuilder.FindDegree(key, candidate.Root);
            if (candidateDegree < 1) return null;

            // Major-type chords move five degrees up (e.g. I→vi), others five degrees down (e.g. vi→I).
            bool isMajor = candidate.Quality == ChordQuality.Major ||
                           candidate.Quality == ChordQuality.Dominant7;
            // Example: degree 1 major gives WrapDegree(6) = vi; degree 6 minor gives WrapDegree(1)
            // = I; degree 2 minor gives WrapDegree(-3) = IV.
            var circleForwardDegree = isMajor ? WrapDegree(candidateDegree + 5) : WrapDegree(candidateDegree - 5);

            var circleForward = ChordAtDegree(key, circleForwardDegree);

            if (circleForward is not null && !SameChord(circleForward, candidate))
                return circleForward;

            // One scale degree up as fallback
            var stepForward1 = ChordAtDegree(key, WrapDegree(candidateDegree + 1));

            // One scale degree down next
            var stepForward2 = ChordAtDegree(key, WrapDegree(candidateDegree - 1));

            if (traits.OpenStringRoots.Count > 0)
            {
                if (stepForward1 is not null && !SameChord(stepForward1, candidate) &&
                    traits.OpenStringRoots.Contains((int)stepForward1.Root))
                    return stepForward1;

                if (stepForward2 is not null && !SameChord(stepForward2, candidate) &&
                    traits.OpenStringRoots.Contains((int)stepForward2.Root))
                    return stepForward2;
            }

            if (stepForward1 is not null && !SameChord(stepForward1, candidate))
                return stepForward1;
            if (stepForward2 is not null && !SameChord(stepForward2, candidate))
                return stepForward2;

            return null;
        }

        /// <summary>
        /// Moves the given chord to the front with the given rating, dropping every equal entry. A
        /// chord that was not among the candidates is still inserted, with a null Roman numeral.
        /// </summary>
        private static List<ChordRecommendation> Promote(
            List<ChordRecommendation> results, Chord chord, SuggestionRating rating)
        {
            var promoted = new List<ChordRecommendation>(results.Count + 1);
            // The Roman numeral is reused from the first equal candidate so the promoted entry
            // keeps its label.
            string? roman = null;
            foreach (var rec in results)
            {
                if (SameChord(rec.Chord, chord))
                {
                    roman = rec.Roman;
                    break;
                }
            }

            promoted.Add(new ChordRecommendation(chord, rating, roman));
            foreach (var rec in results)
            {
                if (!SameChord(rec.Chord, chord))
                    promoted.Add(rec);
            }

            return promoted;
        }

        /// <summary>
        /// Shortest semitone distance in either direction, from 0 to 6; for example, 0 to 10 gives
        /// 2.
        /// </summary>
        private static int RootDistance(int from, int to)
        {
            var diff = Math.Abs(from - to) % 12;
            return Math.Min(diff, 12 - diff);
        }

        private static bool FollowsPattern(int count, float target)
        {
            // Maps determinism to a period: 0.95 gives 20, 0.8 gives 5, 0.7 gives 3, and both 0.5
            // and 0.3 give 2, since the period is never below 2.
            var modulus = Math.Max(2, (int)Math.Round(1.0 / (1.0 - target)));
            return count % modulus != 0;
        }

        /// <summary>
        /// Signed number of fifths between two roots, kept within -6 to 6; C to G is +1 and G to C
        /// is -1.
        /// </summary>
        private static int FifthsDelta(int fromRoot, int toRoot)
        {
            var from = CircleOfFifths[fromRoot % 12];
            var to = CircleOfFifths[toRoot % 12];
            var fifths = to - from;
            // Folds the 0 to 11 difference into the shorter way round; a tritone stays at +6 or -6
            // depending on the start.
            if (fifths > 6) fifths -= 12;
            if (fifths < -6) fifths += 12;
            return fifths;
        }

        /// <summary>
        /// Wraps any integer into 1 to 7, including negatives; 11 becomes 4 and -3 becomes 4.
        /// </summary>
        private static int WrapDegree(int degree) => ((degree - 1) % 7 + 7) % 7 + 1;

        /// <summary>
        /// Maps chromatic semitone index (0–11) to circle-of-fifths position (0–11).
        /// Canonical order: C=0, G=1, D=2, A=3, E=4, B=5, F♯=6, D♭=7, A♭=8, E♭=9, B♭=10, F=11.
        /// </summary>
        private static readonly Dictionary<int, int> CircleOfFifths = new()
        {
            [0] = 0, [7] = 1, [2] = 2, [9] = 3, [4] = 4, [11] = 5,
            [6] = 6, [1] = 7, [8] = 8, [3] = 9, [10] = 10, [5] = 11
        };
    }
}
