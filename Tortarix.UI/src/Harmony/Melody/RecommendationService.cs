/*
 * Tracks the editor's recent melodic and harmonic context and turns it into ratings for melody
 * pitches, chords and note durations, plus rest and chord-insertion hints. State arrives from two
 * directions: bus messages (genre, key, chord complexity) and direct calls such as UpdateLastNote,
 * UpdateLastChord and OnRestInserted. Pitch and duration ratings come from RecommendationEngine
 * through a shared RecommendationContext; rest and next-duration hints come from local heuristics
 * over the last four notes. The duration helpers read the DurationRatings cached by
 * GetDurationRecommendations, so that method must run first, as ComputeSuggestion does. Duration
 * answers are panel indices, which mirror positions in the ratings list.
 */
using Tortarix.Core;
using Tortarix.Genre;
using Tortarix.Genre.Model;
using Tortarix.Projects;
using Tortarix.Projects.Recommendations;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Chords;

namespace Tortarix.UI.Harmony.Melody;

public sealed class RecommendationService
{
    /// <summary>
    /// Own-section patterns with fewer events than this count as too sparse, and
    /// ResolvePatternWithFallback then looks at the previous section.
    /// </summary>
    private const int MinPatternEvents = 3;

    private readonly HarmonicChordStripService _chordStrip;
    private readonly CompositionService _composition;
    private readonly RecommendationEngine _engine = new();
    /// <summary>
    /// Sliding window, oldest at index 0 and newest at ^1; UpdateLastNote trims it to four entries.
    /// </summary>
    private readonly List<RecentNote> _recentNotes = new(4);
    private GenreProfile? _activeGenre;
    private ChordComplexity _chordComplexity;
    /// <summary>
    /// Set by GetDurationRecommendations and reused by RecomputeMelodyRatings, so pitch ratings
    /// follow the last position queried for durations.
    /// </summary>
    private long _lastCursorTick;
    private long _lastRestTick;
    private int _notesSinceRest;
    /// <summary>
    /// Stays null until UpdateLastNote finds a pattern for the current section and track; readers
    /// fall back to RhythmicProfile.Default.
    /// </summary>
    private RhythmicProfile? _rhythmicProfile;
    private InstrumentTraits _traits = InstrumentTraits.Piano;

    public RecommendationService(IMessageBus bus, CompositionService composition, HarmonicChordStripService chordStrip)
    {
        _composition = composition;
        _chordStrip = chordStrip;
        bus.Subscribe<GenreChangedMessage>(OnGenreChanged);
        bus.Subscribe<MusicalKeyChangedMessage>(msg => OnKeyChanged(msg.Key));
        // Complexity is only stored here and takes effect the next time BuildContext runs.
        bus.Subscribe<ChordComplexityChangedMessage>(msg => _chordComplexity = msg.Complexity);
    }

    /// <summary>
    /// This constructor subscribes to no messages, so genre and note state can only come from the
    /// test setters, and _chordStrip stays null, which makes every chord lookup fall back to
    /// LastChord.
    /// </summary>
    internal RecommendationService() => _composition = null!;

    /// <summary>
    /// Non-null only when a key, LastChord and a genre's transition table are all present.
    /// </summary>
    public Dictionary<PitchClass, SuggestionRating>? ChordRatings { get; private set; }
    public List<DurationRecommendation>? DurationRatings { get; private set; }
    /// <summary>
    /// Stays -1 until a note is recorded.
    /// </summary>
    public int LastMidiNote { get; private set; } = -1;
    public Chord? LastChord { get; private set; }
    public PitchClass? LastNotePitch { get; private set; }
    public Dictionary<PitchClass, SuggestionRating>? MelodyRatings { get; private set; }
    public MelodyRatingTable? RatingTable { get; private set; }
    /// <summary>
    /// Holds the most recent positive SuggestRest result; cleared when no rest is suggested or one
    /// is inserted.
    /// </summary>
    public long? RestDuration { get; private set; }
    public ChordTransitionTable? Transitions { get; private set; }

    public DurationSuggestion ComputeSuggestion(long cursorTick, long drawDuration)
    {
        // This call also refreshes DurationRatings, which the three helpers below depend on. With
        // no key, all three results are null.
        if (GetDurationRecommendations(cursorTick) == null)
        {
            return new DurationSuggestion(null, null, null);
        }

        // When the contour-based pick is unavailable or equals the drawn duration, the fallback is
        // the best-rated duration closest to the drawn one. The rating is null unless drawDuration
        // matches a listed duration exactly.
        var suggestedIndex = SuggestNextDuration(cursorTick, drawDuration) ?? GetBestDurationIndex(drawDuration);
        var rating = GetRatingForDuration(drawDuration);
        var restDuration = SuggestRest(cursorTick);

        return new DurationSuggestion(suggestedIndex, rating, restDuration);
    }

    /// <summary>
    /// Returns a panel index, not a list index. Unlike MapDurationToPanelIndex, Poor entries are
    /// considered here, but only when no Good or Neutral entry exists. On a tie in both rating and
    /// distance, the earlier list entry wins because the comparison is strict.
    /// </summary>
    public int? GetBestDurationIndex(long currentDuration)
    {
        if (DurationRatings is not { Count: > 0 })
        {
            return null;
        }

        int? bestIndex = null;
        long bestDelta = long.MaxValue;
        // Lower enum values rank higher here (Good before Neutral before Poor). Starting at Poor
        // lets a Poor entry win only when nothing better is present.
        var bestRating = SuggestionRating.Poor;

        for (var i = 0; i < DurationRatings.Count; i++)
        {
            var rec = DurationRatings[i];
            // With five entries, list index 0 maps to panel index 4, and index 4 maps to panel
            // index 0.
            var panelIndex = DurationRatings.Count - 1 - i; // Reverse for panel orientation
            var delta = Math.Abs(rec.DurationTicks - currentDuration);

            // Prefer highest rating, then closest duration
            if (rec.Rating < bestRating || (rec.Rating == bestRating && delta < bestDelta))
            {
                bestRating = rec.Rating;
                bestIndex = panelIndex;
                bestDelta = delta;
            }
        }

        return bestIndex;
    }

    public List<DurationRecommendation>? GetDurationRecommendations(long cursorTick)
    {
        // The tick is stored even when there is no key. In that case DurationRatings keeps its
        // previous value while null is returned.
        _lastCursorTick = cursorTick;
        var key = _composition.Key;
        if (key == null)
        {
            return null;
        }

        var context = BuildContext(key, cursorTick);
        DurationRatings = _engine.RecommendDurations(context, cursorTick);
        return DurationRatings;
    }

    /// <summary>
    /// Falls back to the last selected chord when the strip has no chord at this tick.
    /// GetProgressionChordAt below does not fall back.
    /// </summary>
    public Chord? GetHarmonicChordAt(long tick) => _chordStrip?.ActiveChordInSectionAt(tick) ?? LastChord;

    public Chord? GetProgressionChordAt(long tick) => _chordStrip?.ActiveChordInSectionAt(tick);

    /// <summary>
    /// Matches exact tick counts only; a duration that is not listed yields null.
    /// </summary>
    public SuggestionRating? GetRatingForDuration(long durationTicks)
    {
        if (DurationRatings == null)
        {
            return null;
        }

        foreach (var rec in DurationRatings)
        {
            if (rec.DurationTicks == durationTicks)
            {
                return rec.Rating;
            }
        }

        return null;
    }

    public void OnRestInserted(long tick = 0)
    {
        _lastRestTick = tick;
        _notesSinceRest = 0;
        RestDuration = null;
    }

    /// <summary>
    /// A chord is allowed once the normalised metric strength reaches 1 - ratio. For example, a
    /// ratio of 0.5 needs strength 2 or more (any beat), 0.25 needs strength 3 (half bar), and 0
    /// allows only the bar downbeat.
    /// </summary>
    public bool ShouldInsertChord(long cursorTick)
    {
        if (_activeGenre == null)
        {
            return false;
        }

        var chordRatio = ResolveChordRatio();
        var strength = GetMetricStrength(cursorTick);

        return (strength / 4f) >= (1f - chordRatio);
    }

    /// <summary>
    /// Picks a duration from SequencerClock.Durations by scoring each index against the learned
    /// distribution, a contour target and the cached rating. It returns null when the pick equals
    /// baseDuration, so the caller's closest-best fallback applies. It also returns null when the
    /// pick is rated Poor or is not in the ratings list.
    /// </summary>
    public int? SuggestNextDuration(long cursorTick, long baseDuration)
    {
        if (DurationRatings is not { Count: > 0 })
        {
            return null;
        }

        if (_recentNotes.Count < 2)
        {
            return null;
        }

        // Both helpers below index SequencerClock.Durations, so profile.DurationDistribution and
        // DurationRatings are read by the same indices.
        var profile = _rhythmicProfile ?? RhythmicProfile.Default;
        var durations = SequencerClock.Durations;
        var movement = AnalyzeRecentMovement();

        var contourTargetIdx = ResolveContourTargetIndex(profile, movement, cursorTick, durations);
        var bestIndex = PickBestDurationIndex(profile, contourTargetIdx, durations);

        if (bestIndex < 0)
        {
            return null;
        }

        var bestDuration = durations[bestIndex];
        if (bestDuration == baseDuration)
        {
            return null;
        }

        return MapDurationToPanelIndex(bestDuration);
    }

    /// <summary>
    /// Adds up evidence for a phrase break and compares it with a threshold of 0.6. For example, a
    /// contour turn (0.3) plus more than a bar since the last rest (0.2) gives 0.5, which is no
    /// rest by default. With a genre RestProbability of 1 the threshold drops to 0.4, and a rest is
    /// suggested.
    /// </summary>
    public long? SuggestRest(long cursorTick)
    {
        if (_recentNotes.Count < 2)
        {
            RestDuration = null;
            return null;
        }

        var probability = 0f;
        var profile = _rhythmicProfile ?? RhythmicProfile.Default;

        if (IsContourPeakOrTrough())
        {
            probability += 0.3f;
        }

        // Uses the stored LastChord, not the strip chord at the cursor, and needs a beat or
        // stronger position.
        if (LastChord != null && LastNotePitch is { } last && LastChord.PitchClasses().Contains(last)
            && GetMetricStrength(cursorTick) >= 2)
        {
            probability += 0.25f;
        }

        var notesSinceRest = CountNotesSinceRest();
        if (notesSinceRest >= profile.AveragePhraseLengthNotes)
        {
            probability += 0.25f;
        }

        // Strictly more than one full bar must have passed since the last rest.
        if (cursorTick - _lastRestTick > SequencerClock.TicksPerBar)
        {
            probability += 0.2f;
        }

        var threshold = 0.6f;
        if (_activeGenre?.RestProbability is { } genreRest)
        {
            threshold -= genreRest * 0.2f;
        }

        if (probability < threshold)
        {
            RestDuration = null;
            return null;
        }

        RestDuration = PickRestDuration(cursorTick, profile.NoteDensity);
        return RestDuration;
    }

    public void UpdateInstrumentTraits(InstrumentTraits traits)
    {
        _traits = traits;
        RecomputeMelodyRatings();
    }

    public void UpdateLastChord(Chord chord)
    {
        LastChord = chord;
        RecomputeChordRatings();
    }

    /// <summary>
    /// Interval is signed in semitones. A repeated note (0) is neither stepwise nor a leap.
    /// </summary>
    private readonly record struct MovementAnalysis(
        int Interval,
        bool IsStepwise,
        bool IsLeap,
        bool IsDirectionChange);

    /// <summary>
    /// LastNotePitch is set before RecomputeMelodyRatings so the rebuilt context sees the new note.
    /// The rhythmic profile is recomputed from the current section and track pattern, and the
    /// previous profile is kept when no pattern is found.
    /// </summary>
    public void UpdateLastNote(PitchClass pitch, int midiNote, long durationTicks = 0, long startTick = 0)
    {
        LastNotePitch = pitch;
        LastMidiNote = midiNote;

        _recentNotes.Add(new RecentNote(midiNote, durationTicks, startTick));
        // Keeps the window at four notes, enough for the three-note contour checks.
        if (_recentNotes.Count > 4)
        {
            _recentNotes.RemoveAt(0);
        }

        _notesSinceRest++;

        var section = _composition?.CurrentSection;
        var track = _composition?.CurrentTrack;
        if (section != null && track != null)
        {
            var pattern = _composition.FindPlacement(section, track)?.Pattern as Pattern;
            if (pattern != null)
            {
                _rhythmicProfile = RhythmicProfile.Compute(pattern, SequencerClock.TicksPerBar);
            }
        }

        RecomputeMelodyRatings();
    }

    /// <summary>
    /// The duration defaults to 480 ticks, the beat-level step used by GetMetricStrength.
    /// </summary>
    internal static RecentNote MakeRecentNote(int midiNote, long durationTicks = 480, long startTick = 0)
        => new(midiNote, durationTicks, startTick);

    internal void OnChordSelected(Chord chord)
    {
        LastChord = chord;
        RecomputeChordRatings();
    }

    internal void SetGenreForTest(GenreProfile? genre) => _activeGenre = genre;

    /// <summary>
    /// Replaces the state wholesale without trimming the note list or recomputing any ratings. The
    /// last-note properties and the phrase counter are derived from the supplied notes.
    /// </summary>
    internal void SetupForTest(
        List<RecentNote>? recentNotes,
        Chord? lastChord,
        List<DurationRecommendation>? durationRatings,
        Dictionary<PitchClass, SuggestionRating>? melodyRatings,
        RhythmicProfile? rhythmicProfile = null,
        long lastRestTick = 0)
    {
        _recentNotes.Clear();
        if (recentNotes != null)
        {
            _recentNotes.AddRange(recentNotes);
        }

        LastNotePitch = _recentNotes.Count > 0 ? Note.FromMidi(_recentNotes[^1].MidiNote).Pitch : null;
        LastMidiNote = _recentNotes.Count > 0 ? _recentNotes[^1].MidiNote : -1;
        LastChord = lastChord;
        DurationRatings = durationRatings;
        MelodyRatings = melodyRatings;
        _rhythmicProfile = rhythmicProfile;
        _lastRestTick = lastRestTick;
        _notesSinceRest = recentNotes?.Count ?? 0;
        RestDuration = null;
    }

    private RecommendationContext BuildContext(MusicalKey key, long? cursorTick = null)
    {
        // Placeholder track and section stand in when nothing is current, so a context can always
        // be built.
        var track = _composition.CurrentTrack ?? new Track("default");
        var section = _composition.CurrentSection ?? new SectionRegion("default", SectionRole.Verse, 4);

        var pattern = ResolvePatternWithFallback(section, track, out var isFallback);
        DeriveAnchors(pattern, key, isFallback, out var anchorNote, out var anchorChord);

        // Use harmonic chord at the given position for context
        var contextChord = cursorTick.HasValue ? GetHarmonicChordAt(cursorTick.Value) : LastChord;

        return new RecommendationContext
        {
            Key = key,
            Track = track,
            Role = section.Role,
            TrackPattern = pattern,
            LastNote = LastNotePitch,
            LastChord = contextChord,
            AnchorNote = anchorNote,
            AnchorChord = anchorChord,
            Genre = _activeGenre,
            MelodyRatingTable = RatingTable,
            ChordTransitions = Transitions,
            HarmonicProgression = _chordStrip?.SectionProgression,
            CursorTick = cursorTick,
            ChordComplexity = _chordComplexity
        };
    }

    // --- Shared helpers ---

    private static int ClosestDurationIndex(long ticks, long[] durations)
    {
        // The array must be non-empty. On equal distances the lower index is kept; for example,
        // 720 against [240, 480, 960] gives deltas 480, 240, 240, and index 1 wins.
        var bestIdx = 0;
        var bestDelta = Math.Abs(ticks - durations[0]);
        for (var i = 1; i < durations.Length; i++)
        {
            var delta = Math.Abs(ticks - durations[i]);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                bestIdx = i;
            }
        }

        return bestIdx;
    }

    private int CountNotesSinceRest() => _notesSinceRest;

    private static void DeriveAnchors(
        ITrackPattern? trackPattern, MusicalKey key,
        bool isFallback,
        out PitchClass? anchorNote, out Chord? anchorChord)
    {
        anchorNote = null;
        anchorChord = null;

        // An empty or non-Pattern view leaves both anchors null.
        if (trackPattern is not Pattern { Events.Count: > 0 } pattern)
        {
            return;
        }

        // An own-section pattern anchors on its first note, while a fallback pattern from the
        // previous section anchors on its last note.
        var pitch = isFallback
            ? pattern.EventsOrdered().Last().Note.Pitch
            : pattern.EventsOrdered().First().Note.Pitch;

        anchorNote = pitch;
        // Null when the anchor pitch is not the root of any diatonic triad in the key.
        anchorChord = key.DiatonicTriads.FirstOrDefault(t => t.Root == pitch);
    }

    static float DeriveChordRatio(GenreProfile genre)
    {
        // Missing harmonic rhythm counts as 4, and values below 1 are raised to 1. For example,
        // HarmonicRhythm 2 and NoteDensity 0.5 give 0.5 × 0.5 = 0.25.
        var hr = genre.HarmonicRhythm ?? 4f;
        return 1f / Math.Max(hr, 1f) * (1f - genre.NoteDensity);
    }

    /// <summary>
    /// Returns metric strength 0–4: 4 = bar downbeat, 3 = half note position, 2 = beat,
    /// 1 = 8th note position, 0 = weak subdivision.
    /// </summary>
    static int GetMetricStrength(long tick)
    {
        var posInBar = tick % SequencerClock.TicksPerBar;
        // Tests run from coarsest to finest, so a position gets its highest level; an offset of
        // 960 also divides by 480 but returns 3.
        if (posInBar == 0) { return 4; }
        if (posInBar % 960 == 0) { return 3; }
        if (posInBar % 480 == 0) { return 2; }
        if (posInBar % 240 == 0) { return 1; }
        return 0;
    }

    private ITrackPattern? GetPatternView(SectionRegion section, Track track)
    {
        // A null composition or missing placement yields null rather than throwing.
        var placement = _composition?.FindPlacement(section, track);
        return placement?.Pattern;
    }

    bool IsContourPeakOrTrough()
    {
        if (_recentNotes.Count < 3)
        {
            return false;
        }

        // For example, 60, 64, 62 changes direction (+1 then -1) and counts as a peak. Any
        // repeated note gives a zero direction and never counts.
        var first = _recentNotes[^3].MidiNote;
        var second = _recentNotes[^2].MidiNote;
        var third = _recentNotes[^1].MidiNote;
        var prevDir = Math.Sign(second - first);
        var currentDir = Math.Sign(third - second);
        return prevDir != 0 && currentDir != 0 && prevDir != currentDir;
    }

    private MovementAnalysis AnalyzeRecentMovement()
    {
        // Callers guarantee at least two notes.
        var current = _recentNotes[^1];
        var previous = _recentNotes[^2];
        var interval = current.MidiNote - previous.MidiNote;
        var isStepwise = Math.Abs(interval) is >= 1 and <= 2;
        var isLeap = Math.Abs(interval) > 2;

        var isDirectionChange = false;
        if (_recentNotes.Count >= 3)
        {
            var earlier = _recentNotes[^3];
            var prevDir = Math.Sign(previous.MidiNote - earlier.MidiNote);
            var currentDir = Math.Sign(interval);
            isDirectionChange = prevDir != 0 && currentDir != 0 && prevDir != currentDir;
        }

        return new MovementAnalysis(interval, isStepwise, isLeap, isDirectionChange);
    }

    private int ResolveContourTargetIndex(
        RhythmicProfile profile,
        MovementAnalysis movement,
        long cursorTick,
        long[] durations)
    {
        // Starts from the index nearest the profile's dominant duration and shifts it by one. For
        // example, with a dominant index of 2, a direction change or a chord tone on a beat gives
        // 3, stepwise motion gives 1, and a leap gives 2. Results are clamped to the array bounds,
        // and a direction change takes precedence over stepwise motion.
        var dominantMinIdx = ClosestDurationIndex(profile.DominantDuration, durations);
        var chordMatchesLastNote = LastChord != null
            && LastNotePitch is { } last
            && LastChord.PitchClasses().Contains(last);
        var strongBeat = chordMatchesLastNote
            && GetMetricStrength(cursorTick) >= 2;

        if (movement.IsDirectionChange || strongBeat)
        {
            return Math.Min(durations.Length - 1, dominantMinIdx + 1);
        }

        if (movement.IsStepwise && Math.Sign(movement.Interval) != 0)
        {
            return Math.Max(0, dominantMinIdx - 1); // Longer note for stepwise motion
        }

        return dominantMinIdx;
    }

    private int PickBestDurationIndex(RhythmicProfile profile, int contourTargetIdx, long[] durations)
    {
        // Strict comparison keeps the lowest index on tied scores. The result stays -1 only if
        // nothing scores above -1, as with an empty array.
        var bestIdx = -1;
        var bestScore = -1f;

        for (var i = 0; i < durations.Length; i++)
        {
            var score = ScoreDurationCandidate(i, profile, contourTargetIdx, durations.Length);
            if (score > bestScore)
            {
                bestScore = score;
                bestIdx = i;
            }
        }

        return bestIdx;
    }

    // --- Weighted scoring ---
    // The chosen duration is shaped by three factors, each weighted:
    // 1. Learned distribution — how often the current pattern uses this duration
    // 2. Contour fit — how close this duration is to the contour target
    // 3. Grid rating — how the rating engine rates this duration
    float ScoreDurationCandidate(int index, RhythmicProfile profile, int contourTargetIdx, int durationCount)
    {
        var learnedWeight = profile.DurationDistribution[index];
        var dist = Math.Abs(index - contourTargetIdx);
        // Contour fit falls linearly from 1 at the target to 0 at the farthest possible index. For
        // example, with six durations, target 2 and index 4, it is 1 - 2/5 = 0.6. With a learned
        // weight of 0.5 and a Neutral rating, the score is 0.2 + 0.21 + 0.125 = 0.535.
        var contourFit = 1f - (float)dist / (durationCount - 1);
        var gridFit = 0.5f;

        // Indices beyond the ratings list keep the neutral 0.5 grid fit.
        if (index < DurationRatings!.Count)
        {
            gridFit = DurationRatings[index].Rating switch
            {
                SuggestionRating.Good => 1.0f,
                SuggestionRating.Neutral => 0.5f,
                SuggestionRating.Poor => 0.0f,
                _ => 0.0f
            };
        }

        // The weights add up to 1, so a Good rating at the target with a learned weight of 1
        // scores 1.0.
        return (learnedWeight * 0.4f) + (contourFit * 0.35f) + (gridFit * 0.25f);
    }

    private static long PickRestDuration(long cursorTick, float noteDensity)
    {
        var strength = GetMetricStrength(cursorTick);

        // Prefer a shorter rest in dense passages to keep the music flowing; a longer rest
        // in sparse passages gives the silence weight and lets the music breathe.
        if (noteDensity > 8f)
        {
            return 240;
        }

        // A density below 4 always gives at least 480 (for example, an offbeat still gets 480).
        // Densities from 4 to 8 inclusive follow the metric strength, so density 6 on a beat gives
        // 480 and on an offbeat gives 240.
        return noteDensity < 4f
            ? strength >= 3 ? 960 : 480
            :
            // Prefer a longer rest only on strong positions. Otherwise,
            // a half note rest would swallow the beat itself and leave the pulse empty.
            strength switch
            {
                >= 3 => 960,
                2 => 480, // beat position, rest one beat
                _ => 240 // offbeat or subdivision
            };
    }

    private void RecomputeChordRatings()
    {
        // Transitions exists only while a genre is active, so chord ratings stay null without one.
        var key = _composition.Key;
        if (key == null || LastChord == null || Transitions == null)
        {
            ChordRatings = null;
            return;
        }

        ChordRatings = ChordSuggestionEngine.Rate(key, LastChord, Transitions);
    }

    private void RecomputeMelodyRatings()
    {
        var key = _composition?.Key;
        if (key == null)
        {
            MelodyRatings = null;
            return;
        }

        var context = BuildContext(key, _lastCursorTick);
        var recommendations = _engine.RecommendNotes(context, _traits);
        // RecommendNotes must yield each pitch at most once, since ToDictionary throws on a
        // duplicate key.
        MelodyRatings = recommendations.ToDictionary(r => r.Pitch, r => r.Rating);
    }

    // --- Duration selection ---
    // Only Good and Neutral durations are presented to the user.

    private int? MapDurationToPanelIndex(long durationTicks)
    {
        // The panel index comes from the duration's position in SequencerClock.Durations, mirrored
        // against the ratings count, so the ratings list must be aligned with that array. For
        // example, six ratings and a Durations position of 1 give panel index 4.
        if (DurationRatings == null)
        {
            return null;
        }

        foreach (var rec in DurationRatings)
        {
            // Ratings above Neutral (Poor) are skipped, so a suggestion never points at a hidden
            // duration.
            if (rec.DurationTicks != durationTicks || rec.Rating > SuggestionRating.Neutral)
            {
                continue;
            }

            var dataIdx = Array.IndexOf(SequencerClock.Durations, durationTicks);
            return dataIdx < 0 ? null : DurationRatings.Count - 1 - dataIdx;
        }

        return null;
    }

    // --- Message handlers ---

    private void OnGenreChanged(GenreChangedMessage msg)
    {
        // Both tables are rebuilt before the recomputes below, because those recomputes read
        // RatingTable and Transitions. Without a key, transitions are built for C major.
        _activeGenre = msg.Profile;
        var key = _composition.Key;
        if (_activeGenre != null)
        {
            RatingTable = _activeGenre.ToMelodyRatingTable();
            Transitions = _activeGenre.GetChordTransitionTable(key ?? MusicalKey.CMajor);
        }
        else
        {
            RatingTable = null;
            Transitions = null;
        }

        RecomputeMelodyRatings();
        RecomputeChordRatings();
    }

    private void OnKeyChanged(MusicalKey key)
    {
        // Without an active genre, Transitions stays null and chord ratings come out null.
        if (_activeGenre != null)
        {
            Transitions = _activeGenre.GetChordTransitionTable(key);
        }

        RecomputeMelodyRatings();
        RecomputeChordRatings();
    }

    private float ResolveChordRatio()
    {
        // 1. Try section-specific ratio from genre profile
        var section = _composition.CurrentSection;
        if (section != null)
        {
            // ShouldInsertChord has already checked for an active genre. A section-level ratio
            // overrides the genre-wide one, which in turn overrides the derived value.
            var sectionParams = _activeGenre!.SongStructure.AvailableSections
                .FirstOrDefault(s => s.Role == section.Role);
            if (sectionParams?.ChordToNoteRatio != null)
            {
                return sectionParams.ChordToNoteRatio.Value;
            }
        }

        // 2. Try genre default ratio
        if (_activeGenre!.ChordToNoteRatio is { } genreRatio)
        {
            return genreRatio;
        }

        // 3. Derive from harmonic rhythm and note density
        return DeriveChordRatio(_activeGenre);
    }

    private ITrackPattern? ResolvePatternWithFallback(SectionRegion section, Track track,
        out bool isFallback)
    {
        isFallback = false;

        // Try the target section first
        var pattern = GetPatternView(section, track);
        // An own pattern with at least MinPatternEvents events is used directly.
        if (pattern is Pattern { Events.Count: >= MinPatternEvents })
        {
            return pattern;
        }

        // Fall back to previous section of same track if pattern is too sparse
        var sections = _composition.Sections;
        var currentIndex = -1;
        for (var i = 0; i < sections.Count; i++)
        {
            if (sections[i].Id == section.Id)
            {
                currentIndex = i;
                break;
            }
        }

        // Only the immediately preceding section is tried. A first section, or one whose Id is not
        // found, gets no fallback and returns the sparse own pattern, which may be null.
        if (currentIndex > 0)
        {
            var prevSection = sections[currentIndex - 1];
            var prevPattern = GetPatternView(prevSection, track);
            if (prevPattern is Pattern { Events.Count: > 0 })
            {
                isFallback = true;
                return prevPattern;
            }
        }

        return pattern;
    }

    /// <summary>
    /// Start and duration are in sequencer ticks.
    /// </summary>
    internal readonly record struct RecentNote(int MidiNote, long DurationTicks, long StartTick);
}
