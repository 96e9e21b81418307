using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Model
{
    internal static class PatternChordExtractor
    {
        /// <summary>
        /// Notes whose starts lie within 60 ticks of the window's first note count as one chord,
        /// allowing for strummed or slightly loose onsets.
        /// </summary>
        private const long ChordDetectionWindowTicks = 60;
        /// <summary>
        /// A window needs at least three distinct pitch classes; octave doublings add nothing,
        /// since the set removes them.
        /// </summary>
        private const int MinChordNotes = 3;

        /// <summary>
        /// Extracts chord-producing Pattern content from a track, detecting chords from simultaneous notes.
        /// Returns null if the track does not produce chord voicings.
        /// </summary>
        public static List<ChordPosition>? ExtractPositions(ITrackPattern? pattern, MusicalKey key)
        {
            if (pattern is null) return null;

            // Guitar patterns carry explicit chord events, so they are taken as given instead of
            // being detected from notes.
            if (pattern is GuitarSectionPattern gsp)
                return ExtractGuitarChords(gsp);

            if (pattern is Pattern p)
                return DetectChords(p, key);

            return null;
        }

        /// <summary>
        /// Extracts the chords of a track pattern for use as chord progression context,
        /// or null if it has no chord content.
        /// </summary>
        public static List<Chord>? ExtractChords(ITrackPattern? pattern, MusicalKey key)
        {
            var windows = ExtractPositions(pattern, key);
            return windows?.Select(w => w.Chord).ToList();
        }

        /// <summary>
        /// Detects the current chord progression from a chord history.
        /// Scans the most recent 2-3 chords for known progression patterns.
        /// Returns the next chord if the progression is recognized, or null.
        /// </summary>
        public static Chord? PredictNextChord(List<Chord> chordHistory, MusicalKey key,
            IReadOnlyList<int[]>? progressions = null)
        {
            // One chord gives no motion to match against a progression.
            if (chordHistory.Count < 2) return null;

            progressions ??= KnownProgressions;

            // Only the last two or three chords are matched; the window is converted to scale
            // degrees first.
            var windowSize = Math.Min(chordHistory.Count, 3);
            var degrees = new int[windowSize];
            for (var i = 0; i < windowSize; i++)
            {
                var idx = chordHistory.Count - windowSize + i;
                var deg = RecommendationBuilder.FindDegree(key, chordHistory[idx].Root);
                // Any chord whose root is outside the key stops the prediction altogether rather
                // than matching a shorter tail.
                if (deg < 1) return null;
                degrees[i] = deg;
            }

            // The longest suffix is tried first, so a three-chord match beats a two-chord one; the
            // first matching progression in list order wins.
            for (var prefixLen = windowSize; prefixLen >= 2; prefixLen--)
            {
                var offset = windowSize - prefixLen;

                foreach (var progression in progressions)
                {
                    if (progression.Length < 2) continue;

                    // Progressions wrap around, so the last degree leads back to the first; e.g.
                    // [1,5,6,4] read with history ending in 6,4 predicts 1.
                    for (var start = 0; start < progression.Length; start++)
                    {
                        var match = true;
                        for (var i = 0; i < prefixLen; i++)
                        {
                            if (progression[(start + i) % progression.Length] != degrees[offset + i])
                            {
                                match = false;
                                break;
                            }
                        }

                        if (match)
                        {
                            var nextDegree = progression[(start + prefixLen) % progression.Length];
                            return Chord.FromScaleDegree(key.Scale, nextDegree);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>Configures session-level known chord progressions.</summary>
        public static void SetProgressions(IReadOnlyList<int[]> progressions) =>
            KnownProgressions = progressions;

        /// <summary>Default chord progression patterns used when no session-level list is configured.</summary>
        private static readonly int[][] DefaultKnownProgressions =
        [
            // I-V-vi-IV, I-IV-V-I, I-vi-IV-V, vi-IV-I-V
            [1, 5, 6, 4], [1, 4, 5, 1], [1, 6, 4, 5], [6, 4, 1, 5],
            [1, 5, 4, 1], [2, 5, 1, 1], // I-V-IV-I, ii-V-I-I
        ];

        /// <summary>Session-level known progressions.</summary>
        private static IReadOnlyList<int[]> KnownProgressions = DefaultKnownProgressions;
        #region implementation

        private static List<ChordPosition>? ExtractGuitarChords(GuitarSectionPattern gsp)
        {
            // An empty guitar chord track returns null, not an empty list, so callers fall back to
            // the primary pattern.
            if (gsp.Chords.Events.Count == 0) return null;
            return gsp.Chords.EventsOrdered()
                .Select(ce => new ChordPosition(ce.StartTick, ce.Chord))
                .ToList();
        }

        private static List<ChordPosition>? DetectChords(Pattern pattern, MusicalKey key)
        {
            var notes = pattern.EventsOrdered().ToList();
            // Fewer than three notes can never hold a chord.
            if (notes.Count < MinChordNotes) return null;

            // Sliding window: notes within ChordDetectionWindowTicks form one chord.
            var chords = new List<ChordPosition>();
            var i = 0;
            while (i < notes.Count)
            {
                var windowStart = notes[i].StartTick;
                var pitchClasses = new HashSet<PitchClass>();

                var j = i;
                // The window is anchored at its first note, not slid note by note, so a 100-tick
                // run of onsets can split into two chords.
                while (j < notes.Count && notes[j].StartTick - windowStart <= ChordDetectionWindowTicks)
                {
                    pitchClasses.Add(notes[j].Note.Pitch);
                    j++;
                }

                if (pitchClasses.Count >= MinChordNotes)
                {
                    // Windows that the identifier cannot name are skipped and leave no entry.
                    var chord = ChordIdentifier.Identify(pitchClasses, key);
                    if (chord is not null)
                    {
                        chords.Add(new ChordPosition(windowStart, chord));
                    }
                }

                // Advance past current window, but at least 1 note.
                i = j > i ? j : i + 1;
            }

            // Null stands for no chord content, matching the other no-chord paths.
            return chords.Count > 0 ? chords : null;
        }
        #endregion
    }

    /// <summary>
    /// A chord positioned at its window start within a track.
    /// </summary>
    internal readonly record struct ChordPosition(long Tick, Chord Chord);
}
