/*
 * Rates all twelve pitch classes as candidates for the note after the last one played, then hands
 * the rating table to RecommendationBuilder to form the returned recommendations. Recommend picks
 * one of two rating paths depending on whether a chord is active at the cursor. Both paths start
 * from scale-degree ratings and promote stepwise neighbors of the last note. For a track pattern
 * of at least eight events, both also adapt to what has followed the last note before. The chord
 * path additionally raises tones of the active and next chords and the roots and fifths of a
 * guitar pattern. Every step mutates the same dictionary in place, so later steps see, and may
 * skip, ratings raised by earlier ones.
 */
using System.Collections.Generic;
using System.Linq;
using Tortarix.Genre.Model;
using Tortarix.Projects.Recommendations;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Model;

internal sealed class NoteRecommender
{
    /// <summary>
    /// Pattern adaptation runs only when the track pattern holds at least this many events; with
    /// fewer, the table keeps the ratings the earlier steps set.
    /// </summary>
    private const int MinPatternEvents = 8;

    /// <summary>
    /// Shortest trailing run that IsPeriodicOverlay looks for earlier in the pattern; with its
    /// upper bound of half the note count, a pattern under six notes can never count as periodic.
    /// </summary>
    private const int RepetitionDetectionMinNotes = 3;

    /// <summary>
    /// Returns note recommendations with circle-of-fifths stepwise promotion,
    /// chord-aware constraint, section-role filtering, and pattern repetition
    /// detection.
    /// </summary>
    public List<NoteRecommendation> Recommend(
        RecommendationContext ctx,
        InstrumentTraits traits)
    {
        // Without a previous note there is nothing to rate against, so an empty list is returned
        // rather than a table of bare scale ratings.
        if (ctx.LastNote is not { } lastNote)
        {
            return [];
        }

        // The chord path is chosen only when a chord is actually active at the cursor; a
        // progression whose slots all lie elsewhere falls back to the plain path. This check is
        // also why the chord path can use the null-forgiving operator on the progression and
        // cursor.
        bool hasProgression = ctx.HarmonicProgression is { Count: > 0 }
            && ctx.CursorTick is { } cursor
            && HarmonicSlot.ActiveChordAt(ctx.HarmonicProgression, cursor) != null;

        return RecommendationBuilder.BuildNoteRecommendations(hasProgression
            ? RateWithChordProgression(ctx, traits, lastNote)
            : RateWithoutChordProgression(ctx, traits, lastNote));
    }

    /// <summary>
    /// Rating path used when no chord progression is active.
    /// </summary>
    private static Dictionary<PitchClass, SuggestionRating> RateWithoutChordProgression(
        RecommendationContext ctx,
        InstrumentTraits traits,
        PitchClass lastNote)
    {
        var ratingTable = BuildBaseRatings(ctx, lastNote, traits);
        PromoteStepwiseDegrees(ratingTable, ctx.Key, lastNote, traits);

        if (ctx.TrackPattern is Pattern trackPattern
            && trackPattern.Events is { Count: >= MinPatternEvents })
        {
            ApplyPatternAdaptation(ratingTable, trackPattern, lastNote, ctx);
        }

        return ratingTable;
    }

    /// <summary>
    /// Rating path used when a chord progression is active.
    /// </summary>
    private static Dictionary<PitchClass, SuggestionRating> RateWithChordProgression(
        RecommendationContext ctx,
        InstrumentTraits traits,
        PitchClass lastNote)
    {
        var ratingTable = BuildBaseRatings(ctx, lastNote, traits);

        // Chord-aware: promote active chord tones
        var activeChord = HarmonicSlot.ActiveChordAt(
            ctx.HarmonicProgression!, ctx.CursorTick!.Value);
        if (activeChord is not null)
        {
            ChordTonePromoter.Promote(ratingTable, activeChord);
        }

        // Improvisation: also promote chord tones of the NEXT chord after
        // the cursor. Allows the player to anticipate harmonic movement and
        // begin adjusting melodically before the new chord arrives.
        var nextChord = FindNextChordAfterCursor(
            ctx.HarmonicProgression!, ctx.CursorTick.Value);
        if (nextChord is not null)
        {
            // Each tone of the upcoming chord rises only one level through Promote, so
            // anticipation weighs less than a direct assignment of Strong would.
            foreach (var pc in nextChord.PitchClasses())
            {
                if (ratingTable.TryGetValue(pc, out var curRating))
                {
                    ratingTable[pc] = CircleOfFifthsNoteRecommender.Promote(curRating);
                }
            }
        }

        // Explicit chord-tone promotion: roots and fifths of the
        // primary pattern's chords get the top rating.
        if (traits.PromoteChordTones
            && ctx.PrimaryPattern is GuitarSectionPattern guitarPat)
        {
            foreach (var evt in guitarPat.Chords.Events)
            {
                var root = evt.Chord.Root;
                // The root is set to Strong unconditionally, overwriting whatever the earlier
                // steps assigned.
                ratingTable[root] = SuggestionRating.Strong;
                // Perfect fifth above root is another chord tone
                var fifth = (PitchClass)(((int)root + 7) % 12);
                if (ratingTable.TryGetValue(fifth, out var fifthRating)
                    && fifthRating != SuggestionRating.Strong)
                {
                    ratingTable[fifth] = SuggestionRating.Strong;
                }
            }
        }

        // Scale degrees a step away from the last note are promoted
        PromoteStepwiseDegrees(
            ratingTable, ctx.Key, lastNote, traits);

        if (ctx.TrackPattern is Pattern trackPattern
            && trackPattern.Events is { Count: >= MinPatternEvents })
        {
            ApplyPatternAdaptation(
                ratingTable, trackPattern, lastNote, ctx);
        }

        return ratingTable;
    }

    /// <summary>
    /// Builds the initial rating table from scale-degree functional ratings,
    /// then promotes the chromatic neighbors the instrument favors.
    /// </summary>
    private static Dictionary<PitchClass, SuggestionRating> BuildBaseRatings(
        RecommendationContext ctx,
        PitchClass lastNote,
        InstrumentTraits traits)
    {
        var scale = ctx.Key.Scale;
        var ratingTable = new Dictionary<PitchClass, SuggestionRating>(
            12);

        // All 12 pitch classes get an entry, so later lookups find a rating for any pitch class
        // value from 0 to 11.
        for (int i = 0; i < 12; i++)
        {
            var pitchClass = (PitchClass)i;
            // A positive degree marks an in-scale note. Out-of-scale notes rate Preferred only
            // when chromatically adjacent to the last note, otherwise Available.
            int degreeNo = CircleOfFifthsNoteRecommender.FindDegree(scale, pitchClass);

            // Base functional rating by scale degree
            var rating = degreeNo > 0
                ? CircleOfFifthsNoteRecommender.RateByFunction(degreeNo, scale.IsMinor)
                : CircleOfFifthsNoteRecommender.IsChromaticNeighbor(lastNote, pitchClass)
                    ? SuggestionRating.Preferred
                    : SuggestionRating.Available;

            ratingTable[pitchClass] = rating;
        }

        // Promoted degrees are counted in semitones above the scale root
        if (traits.PromotedScaleDegrees.Count > 0)
        {
            int root = (int)scale.Root;
            foreach (var (pitchClass, rating) in ratingTable)
            {
                // Only Preferred entries can be lifted here; all other ratings are left as they
                // are.
                if (rating == SuggestionRating.Preferred)
                {
                    // The double modulo keeps the interval within 0..11 when the pitch class lies
                    // below the root; for example, pitch 2 with root 10 gives ((2 - 10) % 12 + 12)
                    // % 12 = 4.
                    int interval = (((int)pitchClass - root) % 12 + 12) % 12;
                    if (traits.PromotedScaleDegrees.Contains(interval))
                    {
                        ratingTable[pitchClass] = SuggestionRating.Strong;
                    }
                }
            }
        }

        return ratingTable;
    }

    /// <summary>
    /// Returns the chord of the first slot, in list order, whose start lies strictly after the
    /// cursor, or null when none does. A slot starting exactly at the cursor is not counted as
    /// next.
    /// </summary>
    private static Chord? FindNextChordAfterCursor(
        IReadOnlyList<HarmonicSlot> progression,
        long cursorTick)
    {
        for (int i = 0; i < progression.Count; i++)
        {
            if (progression[i].StartTick > cursorTick)
            {
                return progression[i].Chord;
            }
        }

        return null;
    }

    private static void ApplyPatternAdaptation(
        Dictionary<PitchClass, SuggestionRating> ratingTable,
        Pattern trackPattern,
        PitchClass lastNote,
        RecommendationContext ctx)
    {
        // Counts, for each occurrence of the last note in the ordered events, which pitch came
        // right after it. repeatedNote is the follower that first reached the highest count, since
        // a tie does not replace it.
        var notes = trackPattern.EventsOrdered().ToList();
        var counts = new Dictionary<PitchClass, int>();
        int maxCount = 0;
        PitchClass? repeatedNote = null;

        for (int i = 1; i < notes.Count; i++)
        {
            if (notes[i - 1].Note.Pitch != lastNote)
            {
                continue;
            }

            var candidate = notes[i].Note.Pitch;
            int count = counts.GetValueOrDefault(candidate) + 1;
            counts[candidate] = count;
            if (count > maxCount)
            {
                maxCount = count;
                repeatedNote = candidate;
            }
        }

        // The last note has never been followed by another note.
        if (counts.Count == 0)
        {
            return;
        }

        // When the pattern ends by repeating an earlier run and the note count falls off the
        // role's cycle length, the most frequent follower is varied rather than reinforced, and
        // the follower promotion below is skipped.
        var playedPitchClasses = notes.Select(n => n.Note.Pitch).ToList();
        if (IsPeriodicOverlay(playedPitchClasses)
            && IsBetweenPivots(playedPitchClasses.Count, ctx.Role)
            && repeatedNote is PitchClass repeatedPitchClass)
        {
            AdaptRepeatedNote(ratingTable, repeatedPitchClass, ctx.Key);
            return;
        }

        // Otherwise every pitch that has followed the last note is raised from Preferred to
        // Strong; other ratings stay.
        foreach (PitchClass pairedNote in counts.Keys)
        {
            if (ratingTable.TryGetValue(pairedNote, out var currentRating)
                && currentRating == SuggestionRating.Preferred)
            {
                ratingTable[pairedNote] = SuggestionRating.Strong;
            }
        }
    }

    /// <summary>
    /// Checks whether the last `length` notes also appear earlier without overlapping them, trying
    /// lengths from half the count down to the minimum. For 8 notes, length 4 compares notes 0–3
    /// with 4–7. Length 3 then compares notes 5–7 with windows starting at 0, 1 and 2.
    /// </summary>
    private static bool IsPeriodicOverlay(IReadOnlyList<PitchClass> notes)
    {
        for (int length = notes.Count / 2;
             length >= RepetitionDetectionMinNotes;
             length--)
        {
            int offset = notes.Count - length;
            for (int start = 0; start <= offset - length;
                 start++)
            {
                bool matches = true;
                for (int i = 0; i < length; i++)
                {
                    if (notes[start + i] != notes[offset + i])
                    {
                        matches = false;
                        break;
                    }
                }

                if (matches)
                {
                    // Found repeated subsequence of minimum length
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsBetweenPivots(
        int noteCount,
        SectionRole role)
    {
        float pivotThreshold = ResolveRepetitionPivotThreshold(role);
        // The threshold maps to a cycle length: Refrain 0.9 gives round(1 / 0.1) = 10 and the
        // default 0.7 gives round(3.33) = 3. Custom 0.2 gives round(1.25) = 1, which the floor
        // raises to 2. The result is true when the note count is not a multiple of that length.
        int requiredCount = System.Math.Max(
            2,
            (int)System.Math.Round(
                1.0 / (1.0 - pivotThreshold)));

        return noteCount % requiredCount != 0;
    }

    private static void AdaptRepeatedNote(
        Dictionary<PitchClass, SuggestionRating> ratingTable,
        PitchClass adaptedNote,
        MusicalKey key)
    {
        var scale = key.Scale;
        int noteDegree = CircleOfFifthsNoteRecommender.FindDegree(scale, adaptedNote);
        // A note outside the scale has no degree neighbors, so the table is left unchanged.
        if (noteDegree < 1)
        {
            return;
        }

        // Neighbors wrap around the scale: in a seven-degree scale, degree 7 has upper neighbor 1
        // and lower neighbor 6, and degree 1 has lower neighbor 7.
        int adaptedDegree = noteDegree < scale.DegreeCount
            ? noteDegree + 1
            : 1;
        int adaptedDegreeDown = noteDegree > 1
            ? noteDegree - 1
            : scale.DegreeCount;
        PitchClass adaptedNoteDegreeUp = scale.GetDegree(adaptedDegree);
        PitchClass adaptedNoteDegreeDown = scale.GetDegree(adaptedDegreeDown);

        // Both neighbors end up Strong; the rating check only skips rewriting entries already at
        // that level.
        if (ratingTable.TryGetValue(
            adaptedNoteDegreeUp, out var adaptedDegreeUpRating)
            && adaptedDegreeUpRating != SuggestionRating.Strong)
        {
            ratingTable[adaptedNoteDegreeUp] = SuggestionRating.Strong;
        }

        if (ratingTable.TryGetValue(
            adaptedNoteDegreeDown, out var adaptedDegreeDownRating)
            && adaptedDegreeDownRating != SuggestionRating.Strong)
        {
            ratingTable[adaptedNoteDegreeDown] = SuggestionRating.Strong;
        }
    }

    private static void PromoteStepwiseDegrees(
        Dictionary<PitchClass, SuggestionRating> ratingTable,
        MusicalKey key,
        PitchClass lastNote,
        InstrumentTraits traits)
    {
        var scale = key.Scale;
        int lastNoteDegree = CircleOfFifthsNoteRecommender.FindDegree(scale, lastNote);
        // An out-of-scale last note has no degree to step from, so no stepwise promotion happens.
        if (lastNoteDegree == 0)
        {
            return;
        }

        for (int i = 0; i < 12; i++)
        {
            var pitchClass = (PitchClass)i;
            // Entries already Strong are skipped. Every other in-scale pitch that lies a step from
            // the last note's degree rises one level through Promote.
            if (ratingTable.TryGetValue(pitchClass, out var rating)
                && rating != SuggestionRating.Strong)
            {
                int degree = CircleOfFifthsNoteRecommender.FindDegree(scale, pitchClass);
                if (degree != 0
                    && CircleOfFifthsNoteRecommender.IsStepwise(
                        lastNoteDegree, degree, scale.DegreeCount))
                {
                    ratingTable[pitchClass] = CircleOfFifthsNoteRecommender.Promote(rating);
                }
            }
        }
    }

    /// <summary>
    /// Returns the repetition pivot threshold for a section role.
    /// </summary>
    private static float ResolveRepetitionPivotThreshold(SectionRole role)
    {
        // Roles not listed fall back to 0.7, the same as Outro and Conclusion.
        return role switch
        {
            SectionRole.Refrain => 0.9f,
            SectionRole.Development => 0.85f,
            SectionRole.Introduction => 0.75f,
            SectionRole.Outro => 0.7f,
            SectionRole.Conclusion => 0.7f,
            SectionRole.Fill => 0.6f,
            SectionRole.Bridge => 0.4f,
            SectionRole.Custom => 0.2f,
            _ => 0.7f
        };
    }
}
