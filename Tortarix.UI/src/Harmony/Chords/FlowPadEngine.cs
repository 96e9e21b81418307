/*
 * Keeps nine chord cells for the current key, with index 4 as the toggle that switches to the
 * parallel key ("borrowing"). Each property setter and each toggle press calls RebuildPad, which
 * clears the cells, fills them and then raises CellsChanged. Scale degrees go into the outer
 * cells, and cell 8 holds either the parallel tonic or, while borrowing, the home tonic. When a
 * last chord is set, each chord cell is also given a rating. These ratings come from the
 * recommendation engine or from a functional fallback, then are lowered for roots far from the
 * first chord picked and for chords picked recently.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Tortarix.Catalog.Patterns;
using Tortarix.Projects.Recommendations;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.UI.Harmony.Chords;

internal sealed class FlowPadEngine
{
    /// <summary>
    /// Largest root distance, in semitones (0 to 6), that escapes the demotion in
    /// ApplyOctaveProximityPenalty.
    /// </summary>
    private const int OctaveProximityThreshold = 4;
    private const int RecentHistorySize = 5;
    /// <summary>
    /// Cell indices for scale degrees 1 to 7 in order, skipping the centre toggle at 4. The eighth
    /// entry, cell 8, is kept for the tonic cell.
    /// </summary>
    private static readonly int[] ScaleDegreeCells = [0, 1, 2, 3, 5, 6, 7, 8];
    private readonly FlowCell[] _cells = CreateEmptyCells();
    /// <summary>
    /// Up to RecentHistorySize chords, oldest first, used by DemoteRecentSelections. Duplicates are
    /// allowed.
    /// </summary>
    private readonly List<Chord> _recentSelections = [];
    private ChordComplexity _chordComplexity;
    private RecommendationContext? _context;
    private MusicalKey? _currentKey;
    private RecommendationEngine? _engine;
    private Chord? _lastChord;
    private FlowPadMode _mode;
    /// <summary>
    /// First chord set since the last reset of the key or of LastChord. Root distances are measured
    /// from it.
    /// </summary>
    private Chord? _originChord;
    private InstrumentTraits? _traits;

    public ArpeggioPatternDefinition? ArpeggioPattern { get; set; }

    public bool Borrowing { get; private set; }

    public ReadOnlySpan<FlowCell> Cells => _cells;

    public ChordComplexity ChordComplexity
    {
        get => _chordComplexity;
        set
        {
            _chordComplexity = value;
            RebuildPad();
        }
    }

    public RecommendationContext? Context
    {
        get => _context;
        set
        {
            _context = value;
            RebuildPad();
        }
    }

    public MusicalKey? CurrentKey
    {
        get => _currentKey;
        set
        {
            // History resets only when the key changes, but the pad is rebuilt even when the same
            // key is assigned again.
            if (_currentKey != value)
            {
                _originChord = null;
                _recentSelections.Clear();
                Borrowing = false;
            }

            _currentKey = value;
            RebuildPad();
        }
    }

    public string? DisabledMessage { get; private set; }

    public RecommendationEngine? Engine
    {
        get => _engine;
        set
        {
            _engine = value;
            RebuildPad();
        }
    }

    public Chord? LastChord
    {
        get => _lastChord;
        set
        {
            _lastChord = value;
            if (value is null)
            {
                _originChord = null;
                _recentSelections.Clear();
            }
            else
            {
                // Only the first chord after a reset becomes the origin; later chords go only into
                // the history. A sixth chord pushes out the oldest one.
                _originChord ??= value;
                _recentSelections.Add(value);
                if (_recentSelections.Count > RecentHistorySize)
                {
                    _recentSelections.RemoveAt(0);
                }
            }

            RebuildPad();
        }
    }

    public FlowPadMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            RebuildPad();
        }
    }

    public InstrumentTraits? Traits
    {
        get => _traits;
        set
        {
            _traits = value;
            RebuildPad();
        }
    }

    public event Action? CellsChanged;

    public Chord? ActivateCell(int index)
    {
        // Out-of-range indices, the toggle and chordless cells all return null, so a null result
        // does not say which case happened.
        if (index is < 0 or >= 9)
        {
            return null;
        }

        if (_cells[index].IsToggle)
        {
            Borrowing = !Borrowing;
            RebuildPad();
            return null;
        }

        var chord = _cells[index].Chord;
        if (chord is not null)
        {
            // Going through the LastChord setter records the history and rebuilds the ratings
            // before the chord is returned.
            LastChord = chord;
            return chord;
        }

        return null;
    }

    public Chord? GetChord(int index)
    {
        return index is >= 0 and < 9 ? _cells[index].Chord : null;
    }

    internal static List<ChordRecommendation> ApplyOctaveProximityPenalty(List<ChordRecommendation> recommendations, Chord lastChord)
    {
        // An empty input is returned as the same list, while any other input gives a new list.
        if (recommendations.Count == 0)
        {
            return recommendations;
        }

        // Example: roots 0 and 7 are 5 semitones apart, so a Good rating becomes Neutral. Roots 0
        // and 4 are 4 apart, so the rating is kept.
        var lastRoot = (int)lastChord.Root;
        var adjusted = new List<ChordRecommendation>(recommendations.Count);

        foreach (var rec in recommendations)
        {
            var distance = SemitoneDistance(lastRoot, (int)rec.Chord.Root);
            // Only roots more than 4 semitones away are demoted, and each is demoted by one step:
            // Good becomes Neutral and Neutral becomes Poor. Any other rating is kept.
            if (distance > OctaveProximityThreshold)
            {
                var demoted = rec.Rating switch
                {
                    SuggestionRating.Good => SuggestionRating.Neutral,
                    SuggestionRating.Neutral => SuggestionRating.Poor,
                    _ => rec.Rating,
                };
                adjusted.Add(rec with { Rating = demoted });
            }
            else
            {
                adjusted.Add(rec);
            }
        }

        // The list is re-sorted by the rating enum's order, because demotion can move an entry out
        // of its sorted place.
        adjusted.Sort((a, b) => a.Rating.CompareTo(b.Rating));
        return adjusted;
    }

    internal static int SemitoneDistance(int a, int b)
    {
        // The distance wraps around the octave. For example, 1 and 11 give a diff of 10, and the
        // result is min(10, 2) = 2.
        var diff = Math.Abs(a - b) % 12;
        return Math.Min(diff, 12 - diff);
    }

    private List<ChordRecommendation> BuildFunctionalFallback(MusicalKey key, Chord? lastChord)
    {
        // Ratings are looked up by root only, so every chord with the same root gets the same
        // rating.
        var ratings = ChordSuggestionEngine.Rate(key, lastChord);
        var diatonic = key.DiatonicChords(_chordComplexity);
        var recs = new List<ChordRecommendation>(diatonic.Length);

        for (var i = 0; i < diatonic.Length; i++)
        {
            var chord = diatonic[i];
            // A diatonic root that the rater leaves out counts as Poor.
            var rating = ratings.TryGetValue(chord.Root, out var r) ? r : SuggestionRating.Poor;
            // The roman numeral comes from the position in the diatonic array, so index 0 becomes
            // degree 1.
            var degree = ChordFormatting.FormatRomanNumeral(i + 1, chord.Quality);
            recs.Add(new ChordRecommendation(chord, rating, degree));
        }

        recs.Sort((a, b) => a.Rating.CompareTo(b.Rating));
        return recs;
    }

    private Chord? BuildParallelTonic(MusicalKey key)
    {
        // Only seven-degree scales get a parallel tonic. For any other scale, cell 8 is left
        // empty.
        if (key.Scale.DegreeCount != 7)
        {
            return null;
        }

        var root = key.Scale.Root;

        // A minor key gets the major tonic on the same root, and any other key gets the minor
        // tonic. Complexities other than Sevenths and Ninths give a plain triad.
        return key.Scale.IsMinor
            ? _chordComplexity switch
              {
                  ChordComplexity.Sevenths => Chord.Major7th(root),
                  ChordComplexity.Ninths => Chord.Major9th(root),
                  _ => Chord.Major(root),
              }
            : _chordComplexity switch
              {
                  ChordComplexity.Sevenths => Chord.Minor7th(root),
                  ChordComplexity.Ninths => Chord.Minor9th(root),
                  _ => Chord.Minor(root),
              };
    }

    private void ClearCells()
    {
        for (var i = 0; i < 9; i++)
        {
            // Each cell is replaced with a new empty one, so ratings from the last overlay do not
            // carry over.
            _cells[i] = new FlowCell { IsEmpty = true };
        }
    }

    private static FlowCell[] CreateEmptyCells()
    {
        var cells = new FlowCell[9];
        for (var i = 0; i < 9; i++)
        {
            cells[i] = new FlowCell { IsEmpty = true };
        }

        return cells;
    }

    private List<ChordRecommendation> DemoteRecentSelections(List<ChordRecommendation> recommendations)
    {
        // With no history, or fewer than two recommendations, there is nothing worth reordering.
        if (_recentSelections.Count == 0 || recommendations.Count < 2)
        {
            return recommendations;
        }

        var result = new List<ChordRecommendation>(recommendations.Count);
        foreach (var rec in recommendations)
        {
            // Only Good suggestions are demoted here, and a match needs both root and quality
            // to be equal. The same root with a different quality keeps its rating.
            if (rec.Rating == SuggestionRating.Good && _recentSelections.Any(r => r.Root == rec.Chord.Root && r.Quality == rec.Chord.Quality))
            {
                result.Add(rec with { Rating = SuggestionRating.Neutral });
            }
            else
            {
                result.Add(rec);
            }
        }

        result.Sort((a, b) => a.Rating.CompareTo(b.Rating));
        return result;
    }

    private static MusicalKey? GetParallelKey(MusicalKey key)
    {
        if (key.Scale.DegreeCount != 7)
        {
            return null;
        }

        var root = key.Scale.Root;
        // Keys that are not minor map to the natural minor on the same root.
        return key.Scale.IsMinor
            ? new MusicalKey(Scale.Major(root))
            : new MusicalKey(Scale.NaturalMinor(root));
    }

    private List<ChordRecommendation> GetRecommendations()
    {
        // The engine is used only when Engine, Traits and Context are all set. The context is
        // copied with the current last chord so the stored Context is left unchanged.
        if (Engine is not null && Traits is not null && Context is not null)
        {
            var effectiveContext = Context with { LastChord = _lastChord };
            return Engine.RecommendChords(effectiveContext, Traits);
        }

        // The fallback rates chords against the home key, even while borrowing. The null-forgiving
        // key is safe here only because RebuildPad returns early when there is no key.
        return BuildFunctionalFallback(_currentKey!, _lastChord);
    }

    private void RebuildPad()
    {
        ClearCells();
        DisabledMessage = null;

        if (_currentKey is null)
        {
            // With no key, only the toggle is shown, and DisabledMessage stays null.
            _cells[4] = new FlowCell { IsToggle = true, Label = "Borrow" };
            CellsChanged?.Invoke();
            return;
        }

        // ResolveEffectiveKey may switch Borrowing off, so it must run before PlaceCenterCell and
        // PlaceParallelTonicCell read that flag.
        var effectiveKey = ResolveEffectiveKey();
        PlaceCenterCell(effectiveKey);
        PlaceDiatonicChords(effectiveKey);
        PlaceParallelTonicCell();

        if (_lastChord is not null)
        {
            OverlayRecommendationRatings();
        }

        CellsChanged?.Invoke();
    }

    private MusicalKey ResolveEffectiveKey()
    {
        if (!Borrowing)
        {
            return _currentKey!;
        }

        var parallelKey = GetParallelKey(_currentKey!);
        if (parallelKey is not null)
        {
            return parallelKey;
        }

        // If the scale has no parallel key, borrowing is switched off quietly. The toggle then
        // reads "Borrow" again and cell 8 shows the parallel-tonic case.
        Borrowing = false;
        return _currentKey!;
    }

    private void PlaceCenterCell(MusicalKey effectiveKey)
    {
        // While borrowing, the toggle shows the short name of the borrowed key in place of
        // "Borrow".
        var label = Borrowing
            ? ChordFormatting.FormatKeyShort(effectiveKey)
            : "Borrow";
        _cells[4] = new FlowCell { IsToggle = true, Label = label };
    }

    // Diatonic content is key-driven; lastChord only influences overlay ratings so browsing the same key yields a stable grid with
    // coloured borders rather than a random shuffle on every selection.
    private void PlaceDiatonicChords(MusicalKey effectiveKey)
    {
        var diatonic = effectiveKey.DiatonicChords(_chordComplexity);
        // At most seven chords are placed, so cell 8 stays free. A shorter diatonic array fills
        // only the first cells listed in ScaleDegreeCells.
        for (var i = 0; i < Math.Min(diatonic.Length, ScaleDegreeCells.Length - 1); i++)
        {
            var chord = diatonic[i];
            _cells[ScaleDegreeCells[i]] = new FlowCell
            {
                Chord = chord,
                Label = ChordFormatting.FormatChordName(chord, effectiveKey),
                SubLabel = ChordFormatting.FormatRomanNumeral(i + 1, chord.Quality),
            };
        }
    }

    private void PlaceParallelTonicCell()
    {
        if (Borrowing)
        {
            // While borrowing, cell 8 holds the home key's first diatonic chord as a way back. Its
            // case follows the home key's mode, with "i" for minor.
            var diatonic = _currentKey!.DiatonicChords(_chordComplexity);
            _cells[ScaleDegreeCells[7]] = new FlowCell
            {
                Chord = diatonic[0],
                Label = ChordFormatting.FormatChordName(diatonic[0], _currentKey),
                SubLabel = _currentKey.Scale.IsMinor ? "i" : "I",
            };
        }
        else
        {
            var parallelTonic = BuildParallelTonic(_currentKey!);
            if (parallelTonic is not null)
            {
                _cells[ScaleDegreeCells[7]] = new FlowCell
                {
                    Chord = parallelTonic,
                    Label = ChordFormatting.FormatChordName(parallelTonic, _currentKey!),
                    SubLabel = _currentKey!.Scale.IsMinor ? "I" : "i",
                };
            }
        }
    }

    private void OverlayRecommendationRatings()
    {
        var recommendations = GetRecommendations();
        // Distance is measured from the origin chord rather than the latest one, so ratings stay
        // tied to where the progression started.
        recommendations = ApplyOctaveProximityPenalty(recommendations, _originChord ?? _lastChord!);
        recommendations = DemoteRecentSelections(recommendations);
        var ratingMap = new Dictionary<(PitchClass Root, ChordQuality Quality), SuggestionRating>();
        foreach (var rec in recommendations)
        {
            // TryAdd keeps the first entry for each root and quality pair, so a duplicate keeps
            // whichever rating sorted first.
            ratingMap.TryAdd((rec.Chord.Root, rec.Chord.Quality), rec.Rating);
        }

        for (var i = 0; i < 9; i++)
        {
            // The centre toggle, cells still marked empty and cells without a chord keep no
            // rating.
            if (i == 4 || _cells[i].IsEmpty || _cells[i].Chord is null)
            {
                continue;
            }

            var chord = _cells[i].Chord!;
            // A chord that no recommendation names is shown as Neutral, not left unrated.
            _cells[i].Rating = ratingMap.TryGetValue((chord.Root, chord.Quality), out var rating)
                ? rating
                : SuggestionRating.Neutral;
        }
    }
}
