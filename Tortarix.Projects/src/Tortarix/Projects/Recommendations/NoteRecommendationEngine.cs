/*
 * Rates all twelve pitch classes as the next melodic note after the last one played, then sorts
 * them into recommendations. Recommend chooses a harmonic path when the progression has a chord
 * active at the cursor, and a scale-only path otherwise. Both paths start from the same
 * scale-function base and finish with voice leading and then pattern affinity. Only the harmonic
 * path adds chord-tone, next-chord and guitar-root promotions. RecommenderHelpers turns rating
 * dictionaries into sorted note lists, or into diatonic chord lists labelled with Roman numerals.
 */
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Projects.Recommendations;

/// <summary>
/// Recommends single MIDI notes for the piano roll and melodic instruments.
/// Notes are rated primarily by scale function (degree), with secondary
/// attraction to the current harmonic chord. Voice leading adds a further
/// promote layer.
/// </summary>
internal sealed class NoteRecommendationEngine
{
    /// <summary>Pattern has enough notes for meaningful affinity analysis.</summary>
    private const int MinNotesForPatternAffinity = 8;

    /// <summary>Minimum subsequence length to count as a "motif" for affinity analysis.</summary>
    private const int MinMotifLength = 3;

    /// <summary>
    /// Computes note recommendations from the current context.
    /// </summary>
    public List<NoteRecommendation> Recommend(RecommendationContext ctx, InstrumentTraits traits)
    {
        // Without a last note there is nothing to rate against, so the result is an empty list
        // rather than a scale-only fallback.
        if (ctx.LastNote is not { } lastNote)
            return [];

        // All three conditions are checked here so that RecommendHarmonicBased can dereference the
        // progression and cursor with the null-forgiving operator.
        bool useHarmony = ctx.HarmonicProgression is { Count: > 0 } &&
                          ctx.CursorTick is { } && HarmonicSlot.ActiveChordAt(ctx.HarmonicProgression, ctx.CursorTick!.Value) is not null;

        return RecommenderHelpers.ToNoteRecommendations(
            useHarmony ? RecommendHarmonicBased(ctx, traits, lastNote) : RecommendScaleBased(ctx, traits, lastNote));
    }

    /// <summary>
    /// Counts which pitches followed lastNote in the track pattern. It then either promotes scale
    /// neighbours of the most frequent follower, for variation, or raises every Neutral follower to
    /// Good. For example, with C→E, C→G and C→E in the pattern, the counts are E=2 and G=1, so E is
    /// the dominant follower.
    /// </summary>
    private static void ApplyPatternAffinity(
        Dictionary<PitchClass, SuggestionRating> ratings,
        Pattern pattern,
        PitchClass lastNote,
        RecommendationContext ctx)
    {
        var pitches = pattern.EventsOrdered().ToList();

        PitchClass? dominant = null;
        int max = 0;
        var counts = new Dictionary<PitchClass, int>();

        // Starts at 1 so that each event is paired with the one before it.
        for (int i = 1; i < pitches.Count; i++)
        {
            if (pitches[i - 1].Note.Pitch != lastNote)
                continue;

            var next = pitches[i].Note.Pitch;
            var count = counts.GetValueOrDefault(next) + 1;
            counts[next] = count;

            // The strict comparison keeps the pitch that first reached the top count when two
            // followers tie.
            if (count > max)
            {
                max = count;
                dominant = next;
            }
        }

        // If lastNote never appears before another event, the ratings are left untouched.
        if (counts.Count == 0)
            return;

        var allPitches = pitches.Select(e => e.Note.Pitch).ToList();
        // The variation branch runs only when the tail of the pattern repeats and the role-based
        // coin flip says to break the motif.
        if (HasRepeatingMotif(allPitches) && !ShouldContinueMotif(allPitches.Count, ctx.Role))
        {
            if (dominant is { } expected)
                PromoteVariationNotes(ratings, expected, ctx.Key);
        }
        else
        {
            foreach (var pitch in counts.Keys)
            {
                // Only Neutral followers are raised, so Poor followers stay Poor.
                if (ratings.TryGetValue(pitch, out var current) && current == SuggestionRating.Neutral)
                    ratings[pitch] = SuggestionRating.Good;
            }
        }
    }

    /// <summary>
    /// Passes each diatonic note that is a step away from lastNote's degree through Promote. Notes
    /// already rated Good are left alone. A chromatic lastNote (degree 0) disables this layer.
    /// </summary>
    private static void ApplyVoiceLeading(
        Dictionary<PitchClass, SuggestionRating> ratings,
        MusicalKey key,
        PitchClass lastNote,
        InstrumentTraits traits)
    {
        var scale = key.Scale;
        var lastDeg = CircleOfFifthsNoteRecommender.FindDegree(scale, lastNote);

        if (lastDeg == 0)
            return;

        for (int pc = 0; pc < 12; pc++)
        {
            var pitch = (PitchClass)pc;
            if (!ratings.TryGetValue(pitch, out var rating))
                continue;
            if (rating == SuggestionRating.Good)
                continue;

            var deg = CircleOfFifthsNoteRecommender.FindDegree(scale, pitch);
            if (deg == 0)
                continue;

            if (CircleOfFifthsNoteRecommender.IsStepwise(lastDeg, deg, scale.DegreeCount))
                ratings[pitch] = CircleOfFifthsNoteRecommender.Promote(rating);
        }
    }

    /// <summary>
    /// Scale-function base: function-based rating for diatonic notes, neutral for chromatic neighbors,
    /// discouraged for unrelated chromatic notes.
    /// </summary>
    private static Dictionary<PitchClass, SuggestionRating> BuildScaleFunctionBase(
        RecommendationContext ctx,
        PitchClass lastNote,
        InstrumentTraits traits)
    {
        // Degree 0 from FindDegree means the pitch is outside the scale.
        var scale = ctx.Key.Scale;
        var ratings = new Dictionary<PitchClass, SuggestionRating>(12);

        for (int pc = 0; pc < 12; pc++)
        {
            var pitch = (PitchClass)pc;
            var deg = CircleOfFifthsNoteRecommender.FindDegree(scale, pitch);

            SuggestionRating base_;
            if (deg > 0)
            {
                base_ = CircleOfFifthsNoteRecommender.RateByFunction(deg, scale.IsMinor);
            }
            else
            {
                // A chromatic note stays usable (Neutral) only when it neighbours lastNote. Every
                // other chromatic note is rated Poor.
                base_ = CircleOfFifthsNoteRecommender.IsChromaticNeighbor(lastNote, pitch)
                    ? SuggestionRating.Neutral
                    : SuggestionRating.Poor;
            }

            ratings[pitch] = base_;
        }

        // Genre-specific degree promotion of neutral notes
        if (traits.PromotedScaleDegrees.Count > 0)
        {
            // PromotedScaleDegrees is matched against semitone offsets 0–11 from the scale root,
            // not against 1-based scale degrees.
            int rootOffset = (int)scale.Root;
            foreach (var (pitch, rating) in ratings)
            {
                // Only Neutral notes are lifted, so function ratings from RateByFunction are never
                // overridden here.
                if (rating != SuggestionRating.Neutral)
                    continue;

                // The outer "+ 12) % 12" folds negative remainders into range. For example, with
                // root 2 and pitch 0: (0 − 2) % 12 = −2, then (−2 + 12) % 12 = 10.
                int degree = (((int)pitch - rootOffset) % 12 + 12) % 12;
                if (traits.PromotedScaleDegrees.Contains(degree))
                    ratings[pitch] = SuggestionRating.Good;
            }
        }

        return ratings;
    }

    /// <summary>
    /// Returns the first slot in list order that starts after the tick, or null if there is none.
    /// It is the next chord in time only when the slots are ordered by start tick.
    /// </summary>
    private static Chord? FindNextChord(IReadOnlyList<HarmonicSlot> progression, long tick)
    {
        // Find the first slot that starts after the given tick
        for (int i = 0; i < progression.Count; i++)
        {
            if (progression[i].StartTick > tick)
                return progression[i].Chord;
        }

        return null;
    }

    /// <summary>
    /// Returns the probability (0..1) of continuing a motif based on section role.
    /// </summary>
    private static float GetMotifContinuationRate(SectionRole role) => role switch
    {
        SectionRole.Chorus => 0.9f,
        SectionRole.Solo => 0.85f,
        SectionRole.Development => 0.75f,
        SectionRole.Verse => 0.7f,
        SectionRole.Intro or SectionRole.Outro => 0.7f,
        SectionRole.Bridge => 0.6f,
        SectionRole.Drop => 0.4f,
        SectionRole.Breakdown => 0.2f,
        _ => 0.7f
    };

    /// <summary>
    /// Returns true if the pitch sequence contains a subsequence that repeats
    /// (i.e., motif exists). At least MinMotifLength notes per repeat.
    /// </summary>
    private static bool HasRepeatingMotif(List<PitchClass> pitches)
    {
        // Tries motif lengths from half the pitch count down to MinMotifLength. For each length,
        // it compares the final window with every earlier window that ends before that final
        // window begins. With 8 pitches, length 4 checks only offset 0 against positions 4–7, and
        // length 3 checks offsets 0–2 against positions 5–7. Fewer than 6 pitches always gives
        // false.
        for (int motifLen = pitches.Count / 2; motifLen >= MinMotifLength; motifLen--)
        {
            var lastWindowStart = pitches.Count - motifLen;
            var maxSearchStart = pitches.Count - motifLen;

            // The bound offset ≤ lastWindowStart − motifLen keeps the candidate window from
            // overlapping the tail window.
            for (int offset = 0; offset <= maxSearchStart - motifLen; offset++)
            {
                bool match = true;
                for (int j = 0; j < motifLen; j++)
                {
                    if (pitches[offset + j] != pitches[lastWindowStart + j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Promotes scale neighbors of the expected note: the next higher degree
    /// and the next lower degree (wrapping around the scale).
    /// </summary>
    private static void PromoteVariationNotes(
        Dictionary<PitchClass, SuggestionRating> ratings,
        PitchClass expected,
        MusicalKey key)
    {
        var scale = key.Scale;
        // A chromatic expected note has degree 0, so no neighbours are promoted.
        int expectedDegree = CircleOfFifthsNoteRecommender.FindDegree(scale, expected);
        if (expectedDegree < 1)
            return;

        // Degrees wrap around the scale. In a 7-degree scale, expected degree 7 gives up = 1 and
        // down = 6, and degree 1 gives down = 7.
        int upDeg = expectedDegree < scale.DegreeCount ? expectedDegree + 1 : 1;
        int downDeg = expectedDegree > 1 ? expectedDegree - 1 : scale.DegreeCount;

        var upPitch = scale.GetDegree(upDeg);
        var downPitch = scale.GetDegree(downDeg);

        // Promote to Good
        if (ratings.TryGetValue(upPitch, out var upRating) && upRating != SuggestionRating.Good)
            ratings[upPitch] = SuggestionRating.Good;

        if (ratings.TryGetValue(downPitch, out var downRating) && downRating != SuggestionRating.Good)
            ratings[downPitch] = SuggestionRating.Good;
    }

    /// <summary>
    /// Step order matters. Voice leading skips notes already rated Good, so the chord promotions
    /// decide which notes it can still lift, and pattern affinity runs last on the combined result.
    /// </summary>
    private static Dictionary<PitchClass, SuggestionRating> RecommendHarmonicBased(
        RecommendationContext ctx, InstrumentTraits traits, PitchClass lastNote)
    {
        var ratings = BuildScaleFunctionBase(ctx, lastNote, traits);

        // Secondary: boost chord tones of the active harmonic chord
        var activeChord = HarmonicSlot.ActiveChordAt(ctx.HarmonicProgression!, ctx.CursorTick!.Value);
        if (activeChord is not null)
            ChordTonePromoter.Promote(ratings, activeChord);

        // Lookahead: chord tones of the next chord promoted
        var nextChord = FindNextChord(ctx.HarmonicProgression!, ctx.CursorTick!.Value);
        if (nextChord is not null)
        {
            // A pitch that belongs to both the active and the next chord receives both promotions.
            foreach (var pitch in nextChord.PitchClasses())
            {
                if (ratings.TryGetValue(pitch, out var current))
                    ratings[pitch] = CircleOfFifthsNoteRecommender.Promote(current);
            }
        }

        // Guitar chord roots and their power-chord fifths are promoted.
        if (traits.PromoteChordTones && ctx.PrimaryPattern is GuitarSectionPattern gsp)
        {
            foreach (var cEvt in gsp.Chords.Events)
            {
                var chordRoot = cEvt.Chord.Root;
                ratings[chordRoot] = SuggestionRating.Good;

                // The fifth is seven semitones above the root, wrapped mod 12. For example, root 9
                // gives (9 + 7) % 12 = 4.
                var powerFifth = (PitchClass)(((int)chordRoot + 7) % 12);
                if (ratings.TryGetValue(powerFifth, out var pfRating) && pfRating != SuggestionRating.Good)
                    ratings[powerFifth] = SuggestionRating.Good;
            }
        }

        ApplyVoiceLeading(ratings, ctx.Key, lastNote, traits);

        // Affinity needs at least MinNotesForPatternAffinity events, which also keeps
        // HasRepeatingMotif's search non-empty.
        if (ctx.TrackPattern is Pattern { Events.Count: >= MinNotesForPatternAffinity } pattern)
            ApplyPatternAffinity(ratings, pattern, lastNote, ctx);

        return ratings;
    }

    /// <summary>
    /// Same pipeline as the harmonic path, but without any chord-based promotions.
    /// </summary>
    private static Dictionary<PitchClass, SuggestionRating> RecommendScaleBased(
        RecommendationContext ctx, InstrumentTraits traits, PitchClass lastNote)
    {
        var ratings = BuildScaleFunctionBase(ctx, lastNote, traits);

        ApplyVoiceLeading(ratings, ctx.Key, lastNote, traits);

        if (ctx.TrackPattern is Pattern { Events.Count: >= MinNotesForPatternAffinity } pattern)
            ApplyPatternAffinity(ratings, pattern, lastNote, ctx);

        return ratings;
    }

    /// <summary>
    /// Whether to apply motif affinity based on section role.
    /// True = promote motif, False = suppress (variation).
    /// Uses a deterministic pseudo-random based on note count to get
    /// varied but reproducible results.
    /// </summary>
    private static bool ShouldContinueMotif(int noteCount, SectionRole role)
    {
        // Turns the continuation rate into a period; the motif is broken only when noteCount is a
        // multiple of that period. Chorus gives 0.9 → 1/0.1 = 10, so it breaks once in ten counts.
        // Breakdown gives 0.2 → 1/0.8 ≈ 1.25, which rounds to 1 and is raised to 2, so it breaks
        // on every even count. The same inputs always give the same answer.
        float rate = GetMotifContinuationRate(role);
        // Use note count as a deterministic "coin flip" — alternate based on rate
        int period = Math.Max(2, (int)Math.Round(1.0 / (1.0 - rate)));
        return (noteCount % period) != 0;
    }
}


internal static class RecommenderHelpers
{
    /// <summary>
    /// Returns the 1-based degree of root in the key's scale, or 0 when the pitch is not in the
    /// scale.
    /// </summary>
    public static int FindDegree(MusicalKey key, PitchClass root)
    {
        for (int i = 1; i <= key.Scale.DegreeCount; i++)
        {
            if (key.Scale.GetDegree(i) == root)
                return i;
        }
        return 0;
    }

    /// <summary>
    /// Rates each diatonic chord by its root's rating, with Poor when the root is missing. Each
    /// chord is labelled by its 1-based position, and the list is sorted by rating and then by root
    /// pitch class.
    /// </summary>
    public static List<ChordRecommendation> ToChordRecommendations(
        Dictionary<PitchClass, SuggestionRating> ratings,
        MusicalKey key,
        ChordComplexity complexity = ChordComplexity.Triads)
    {
        var diatonic = key.DiatonicChords(complexity);
        var list = new List<ChordRecommendation>(diatonic.Length);

        for (int i = 0; i < diatonic.Length; i++)
        {
            var chord = diatonic[i];
            var rating = ratings.TryGetValue(chord.Root, out var r) ? r : SuggestionRating.Poor;
            var label = FormatRomanNumeral(i + 1, chord.Quality);
            list.Add(new ChordRecommendation(chord, rating, label));
        }

        list.Sort((a, b) =>
        {
            int cmp = a.Rating.CompareTo(b.Rating);
            return cmp != 0 ? cmp : a.Chord.Root.CompareTo(b.Chord.Root);
        });

        return list;
    }

    /// <summary>
    /// Like the function-only overload, but orders chords that share a rating
    /// by how likely the transition from the last chord's degree is.
    /// </summary>
    public static List<ChordRecommendation> ToChordRecommendations(
        Dictionary<PitchClass, SuggestionRating> ratings,
        MusicalKey key,
        ChordTransitionTable table,
        int lastDegree,
        ChordComplexity complexity = ChordComplexity.Triads)
    {
        // Invalid or first chord: fall back to function-only
        if (lastDegree < 1)
            return ToChordRecommendations(ratings, key, complexity);

        // Keeps each chord's degree alongside it, so the labels still match positions after
        // sorting.
        var diatonic = key.DiatonicChords(complexity);
        var items = new List<(int Degree, Chord Chord, SuggestionRating Rating)>(diatonic.Length);

        for (int i = 0; i < diatonic.Length; i++)
        {
            var chord = diatonic[i];
            var rating = ratings.TryGetValue(chord.Root, out var r) ? r : SuggestionRating.Poor;
            items.Add((i + 1, chord, rating));
        }

        // Build degree → sort-position maps for Good / Neutral candidates
        var goodOrder = new Dictionary<int, int>();
        // When lastDegree has no entry in the table, the map stays empty and every Good chord
        // falls back to 999.
        if (table.GoodTransitions.TryGetValue(lastDegree, out var goodDegs))
        {
            for (int i = 0; i < goodDegs.Length; i++)
                goodOrder[goodDegs[i]] = i;
        }

        var neutralOrder = new Dictionary<int, int>();
        if (table.NeutralTransitions.TryGetValue(lastDegree, out var neutralDegs))
        {
            for (int i = 0; i < neutralDegs.Length; i++)
                neutralOrder[neutralDegs[i]] = i;
        }

        // Sort: rating first (Good, Neutral, Discouraged),
        // then probabilistic rank within the same rating group
        items.Sort((a, b) =>
        {
            int cmpRating = a.Rating.CompareTo(b.Rating);
            if (cmpRating != 0) return cmpRating;

            // Within the same rating, Good and Neutral chords sort by their position in the
            // table's list for lastDegree, and unlisted chords use 999 so they sort after listed
            // ones. For example, with good transitions [1, 6] from degree 5, degree 1 ranks 0,
            // degree 6 ranks 1, and a Good degree 4 ranks 999. Other ratings sort by degree.
            int orderA = a.Rating switch
            {
                SuggestionRating.Good => goodOrder.GetValueOrDefault(a.Degree, 999),
                SuggestionRating.Neutral => neutralOrder.GetValueOrDefault(a.Degree, 999),
                _ => a.Degree
            };
            int orderB = b.Rating switch
            {
                SuggestionRating.Good => goodOrder.GetValueOrDefault(b.Degree, 999),
                SuggestionRating.Neutral => neutralOrder.GetValueOrDefault(b.Degree, 999),
                _ => b.Degree
            };
            return orderA.CompareTo(orderB);
        });

        var list = new List<ChordRecommendation>(items.Count);
        foreach (var (degree, chord, rating) in items)
        {
            var label = FormatRomanNumeral(degree, chord.Quality);
            list.Add(new ChordRecommendation(chord, rating, label));
        }

        return list;
    }

    /// <summary>
    /// Emits one recommendation per dictionary entry, ordered by rating enum value and then by
    /// pitch class.
    /// </summary>
    public static List<NoteRecommendation> ToNoteRecommendations(
        Dictionary<PitchClass, SuggestionRating> ratings)
    {
        var list = new List<NoteRecommendation>(ratings.Count);
        foreach (var (pitch, rating) in ratings)
            list.Add(new NoteRecommendation(pitch, rating));

        list.Sort((a, b) =>
        {
            int cmp = a.Rating.CompareTo(b.Rating);
            return cmp != 0 ? cmp : a.Pitch.CompareTo(b.Pitch);
        });

        return list;
    }

    /// <summary>
    /// Degrees 1–7 become Roman numerals and any other degree stays as digits. Minor qualities are
    /// lowercased, and diminished qualities are lowercased with "°" appended, so degree 7 with
    /// HalfDiminished7 becomes "vii°".
    /// </summary>
    private static string FormatRomanNumeral(int degree, ChordQuality quality)
    {
        var numeral = degree switch
        {
            1 => "I", 2 => "II", 3 => "III", 4 => "IV",
            5 => "V", 6 => "VI", 7 => "VII",
            _ => degree.ToString()
        };

        return quality switch
        {
            ChordQuality.Minor or ChordQuality.Minor7
            or ChordQuality.Minor9 or ChordQuality.MinorFlat9
                => numeral.ToLowerInvariant(),
            ChordQuality.Diminished or ChordQuality.HalfDiminished7
            or ChordQuality.Diminished7 or ChordQuality.HalfDiminishedFlat9
                => numeral.ToLowerInvariant() + "°",
            _ => numeral
        };
    }
}
