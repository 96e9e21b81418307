/*
 * Turns per-pitch suggestion ratings for a key into ordered chord and note recommendation lists.
 * Both chord builders take the key's diatonic chords for the chosen complexity and treat each
 * chord as degree index plus one. Each chord is rated by its root's entry in the ratings map and
 * labelled through FormatDegree. The transition builder also reorders chords of equal rating by
 * where their degree appears in the transition table's row for the previous degree. It falls back
 * to the plain diatonic ordering when that degree is below 1, which includes the 0 FindDegree
 * returns for a pitch outside the scale.
 */
using Tortarix.Theory;

namespace Model;
internal static class RecommendationBuilder
{
    /// <summary>
    /// Scans degrees 1 through DegreeCount and returns the first 1-based degree whose pitch equals
    /// the given pitch, or 0 when the scale does not contain it.
    /// </summary>
    public static int FindDegree(Tortarix.Theory.Scales.MusicalKey key, Tortarix.Theory.Core.PitchClass pitch)
    {
        for (int degree = 1; degree <= key.Scale.DegreeCount; degree++)
        {
            if (key.Scale.GetDegree(degree) == pitch)
            {
                return degree;
            }
        }
        return 0;
    }
    public static System.Collections.Generic.List<Tortarix.Projects.Recommendations.ChordRecommendation> BuildDiatonicRecommendations(
      System.Collections.Generic.Dictionary<Tortarix.Theory.Core.PitchClass, Tortarix.Theory.Harmonies.SuggestionRating> ratings,
      Tortarix.Theory.Scales.MusicalKey key,
      Tortarix.Theory.Harmonies.ChordComplexity complexity = Tortarix.Theory.Harmonies.ChordComplexity.Triadic)
    {
        System.Collections.Immutable.ImmutableArray<Tortarix.Theory.Harmonies.Chord> chords = key.DiatonicChords(complexity);
        System.Collections.Generic.List<Tortarix.Projects.Recommendations.ChordRecommendation> result = new(chords.Length);
        for (int index = 0; index < chords.Length; index++)
        {
            Tortarix.Theory.Harmonies.Chord chord = chords[index];
            // A root missing from the ratings map is rated Avoid rather than skipped, so each
            // diatonic chord yields exactly one recommendation.
            if (!ratings.TryGetValue(chord.Root, out Tortarix.Theory.Harmonies.SuggestionRating rating))
            {
                rating = Tortarix.Theory.Harmonies.SuggestionRating.Avoid;
            }
            // The label's degree comes from the chord's position, so this relies on DiatonicChords
            // listing chords in degree order starting at the first degree.
            string display = FormatDegree(index + 1, chord.Quality);
            result.Add(new Tortarix.Projects.Recommendations.ChordRecommendation(chord, rating, display));
        }
        // Orders ascending by the rating enum's value and breaks ties by root pitch class.
        result.Sort(static (left, right) =>
        {
            int byRating = left.Rating.CompareTo(right.Rating);
            return byRating == 0 ? left.Chord.Root.CompareTo(right.Chord.Root) : byRating;
        });
        return result;
    }
    public static System.Collections.Generic.List<Tortarix.Projects.Recommendations.ChordRecommendation> BuildTransitionRecommendations(
      System.Collections.Generic.Dictionary<Tortarix.Theory.Core.PitchClass, Tortarix.Theory.Harmonies.SuggestionRating> ratings,
      Tortarix.Theory.Scales.MusicalKey key,
      Tortarix.Theory.Harmonies.ChordTransitionTable transitions,
      int previousDegree,
      Tortarix.Theory.Harmonies.ChordComplexity complexity = Tortarix.Theory.Harmonies.ChordComplexity.Triadic)
    {
        // A previous degree of 0 or less cannot index the transition table, so the plain diatonic
        // ranking is returned instead.
        if (previousDegree < 1)
        {
            return BuildDiatonicRecommendations(ratings, key, complexity);
        }
        System.Collections.Immutable.ImmutableArray<Tortarix.Theory.Harmonies.Chord> chords = key.DiatonicChords(complexity);
        System.Collections.Generic.List<(int, Tortarix.Theory.Harmonies.Chord, Tortarix.Theory.Harmonies.SuggestionRating)> candidates = new(chords.Length);
        for (int index = 0; index < chords.Length; index++)
        {
            Tortarix.Theory.Harmonies.Chord chord = chords[index];
            Tortarix.Theory.Harmonies.SuggestionRating rating = ratings.TryGetValue(chord.Root, out var found) ? found : Tortarix.Theory.Harmonies.SuggestionRating.Avoid;
            candidates.Add((index + 1, chord, rating));
        }
        // Maps each target degree to its position in the good list for the previous degree. A
        // degree listed twice keeps its later position, and a missing row leaves the map empty.
        System.Collections.Generic.Dictionary<int, int> goodOrder = new();
        if (transitions.GoodTransitions.TryGetValue(previousDegree, out int[]? goodTargets))
        {
            for (int position = 0; position < goodTargets.Length; position++)
            {
                goodOrder[goodTargets[position]] = position;
            }
        }
        System.Collections.Generic.Dictionary<int, int> neutralOrder = new();
        if (transitions.NeutralTransitions.TryGetValue(previousDegree, out int[]? neutralTargets))
        {
            for (int position = 0; position < neutralTargets.Length; position++)
            {
                neutralOrder[neutralTargets[position]] = position;
            }
        }
        candidates.Sort((left, right) =>
        {
            int byRating = left.Item3.CompareTo(right.Item3);
            if (byRating != 0)
            {
                return byRating;
            }

            // Both sides share a rating here, so choosing the table by the left rating is valid.
            // For example, with good targets [5, 4] after degree 1, Good chords on degrees 4 and 5
            // get positions 1 and 0, so degree 5 comes first.
            System.Collections.Generic.Dictionary<int, int>? order = left.Item3 switch
            {
                Tortarix.Theory.Harmonies.SuggestionRating.Good => goodOrder,
                Tortarix.Theory.Harmonies.SuggestionRating.Neutral => neutralOrder,
                _ => null
            };
            // A degree absent from the chosen table gets 999 and sorts after every listed one.
            // Ratings with no table compare by degree number instead.
            int leftIndex = order?.GetValueOrDefault(left.Item1, 999) ?? left.Item1;
            int rightIndex = order?.GetValueOrDefault(right.Item1, 999) ?? right.Item1;
            return leftIndex.CompareTo(rightIndex);
        });
        System.Collections.Generic.List<Tortarix.Projects.Recommendations.ChordRecommendation> result = new(candidates.Count);
        foreach ((int degree, Tortarix.Theory.Harmonies.Chord chord, Tortarix.Theory.Harmonies.SuggestionRating rating) in candidates)
        {
            string display = FormatDegree(degree, chord.Quality);
            result.Add(new Tortarix.Projects.Recommendations.ChordRecommendation(chord, rating, display));
        }
        return result;
    }
    public static System.Collections.Generic.List<Tortarix.Projects.Recommendations.NoteRecommendation> BuildNoteRecommendations(
      System.Collections.Generic.Dictionary<Tortarix.Theory.Core.PitchClass, Tortarix.Theory.Harmonies.SuggestionRating> ratings)
    {
        // Creates one entry per rated pitch. Unlike the chord builders, pitches missing from the
        // map produce no entry.
        System.Collections.Generic.List<Tortarix.Projects.Recommendations.NoteRecommendation> result = new(ratings.Count);
        foreach (System.Collections.Generic.KeyValuePair<Tortarix.Theory.Core.PitchClass, Tortarix.Theory.Harmonies.SuggestionRating> kvp in ratings)
        {
            Tortarix.Theory.Core.PitchClass pitch = kvp.Key;
            Tortarix.Theory.Harmonies.SuggestionRating rating = kvp.Value;
            result.Add(new Tortarix.Projects.Recommendations.NoteRecommendation(pitch, rating));
        }
        // Uses the same ordering as the chord lists, with ties in rating broken by pitch class.
        result.Sort(static (left, right) =>
        {
            int byRating = left.Rating.CompareTo(right.Rating);
            return byRating == 0 ? left.Pitch.CompareTo(right.Pitch) : byRating;
        });
        return result;
    }
    private static string FormatDegree(int degree, Tortarix.Theory.Harmonies.ChordQuality quality)
    {
        // Degrees 1 through 7 take their text from the string table, and any other degree is shown
        // as its number.
        string text = degree switch
        {
            1 => Formatting.StringTable.DecodedString295(),
            2 => Formatting.StringTable.DecodedString296(),
            3 => Formatting.StringTable.DecodedString297(),
            4 => Formatting.StringTable.DecodedString298(),
            5 => Formatting.StringTable.DecodedString299(),
            6 => Formatting.StringTable.DecodedString300(),
            7 => Formatting.StringTable.DecodedString301(),
            _ => degree.ToString()
        };
        // Minor qualities lower-case the degree text. Diminished and half-diminished qualities
        // lower-case it and append a further string-table suffix, and every other quality keeps
        // the text unchanged.
        return quality switch
        {
            Tortarix.Theory.Harmonies.ChordQuality.MinorTriad or
            Tortarix.Theory.Harmonies.ChordQuality.MinorSeventh or
            Tortarix.Theory.Harmonies.ChordQuality.MinorNinth or
            Tortarix.Theory.Harmonies.ChordQuality.MinorEleventh => text.ToLowerInvariant(),
            Tortarix.Theory.Harmonies.ChordQuality.DiminishedTriad or
            Tortarix.Theory.Harmonies.ChordQuality.HalfDiminishedSeventh or
            Tortarix.Theory.Harmonies.ChordQuality.DiminishedSeventh or
            Tortarix.Theory.Harmonies.ChordQuality.HalfDiminishedNinth => text.ToLowerInvariant() + Formatting.StringTable.DecodedString302(),
            _ => text
        };
    }
}
