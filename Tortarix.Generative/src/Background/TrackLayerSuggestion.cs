using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Background;

/// <summary>
/// One track offered to <see cref="TrackLayerSuggester"/>, with the notes it plays.
/// </summary>
public sealed record TrackLayerCandidate(
    string TrackId,
    string Name,
    TrackType Type,
    IReadOnlyList<NoteEvent> Notes);

/// <summary>
/// The direction track and the movement track, picked by a stated rule rather than
/// by list position. Either may be null on a sparse take.
/// </summary>
public sealed record TrackLayerSuggestion(
    string? DirectionTrackId,
    string? MovementTrackId);

/// <summary>
/// Names the two tracks a background layer should stay out of. A melody does not
/// self-identify as "the direction", so this is the shared place that does it.
/// </summary>
public static class TrackLayerSuggester
{
    /// <summary>
    /// Direction = the melodic track whose material reads horizontally: melodic types,
    /// mid register, few notes sharing a start. Movement = the rhythmic track: the
    /// declared bass track (named "bass": no <see cref="TrackType"/> is a bass kind), else the
    /// busiest track leaning low.
    /// </summary>
    public static TrackLayerSuggestion Suggest(IReadOnlyList<TrackLayerCandidate> candidates)
    {
        // Silent tracks are dropped first so they can never be chosen for either role.
        List<TrackLayerCandidate> audible = candidates.Where(c => c.Notes.Count > 0).ToList();

        // Movement is picked first so the direction pick can exclude that same track.
        string? movementId = PickMovement(audible);
        string? directionId = PickDirection(audible, movementId);
        return new TrackLayerSuggestion(directionId, movementId);
    }

    private static string? PickMovement(List<TrackLayerCandidate> candidates)
    {
        // Several bass tracks resolve to the one with the most notes.
        TrackLayerCandidate? declared = candidates
            .Where(c => c.Name.Contains("bass", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(c => c.Notes.Count)
            .FirstOrDefault();
        if (declared is not null)
        {
            return declared.TrackId;
        }

        TrackLayerCandidate? busiestLow = null;
        float best = float.NegativeInfinity;
        foreach (TrackLayerCandidate candidate in candidates)
        {
            // Note count dominates; the low-register share adds at most 4, so a much busier high
            // track still wins.
            float score = candidate.Notes.Count + (LowFraction(candidate.Notes) * 4f);
            if (score > best)
            {
                best = score;
                busiestLow = candidate;
            }
        }

        return busiestLow?.TrackId;
    }

    private static string? PickDirection(List<TrackLayerCandidate> candidates, string? movementId)
    {
        TrackLayerCandidate? pick = null;
        float best = float.NegativeInfinity;
        foreach (TrackLayerCandidate candidate in candidates)
        {
            // Only pitched tracks qualify (not drums or audio clips), so a take without one gets a
            // null direction.
            if (candidate.TrackId == movementId || !IsMelodic(candidate.Type))
            {
                continue;
            }

            // The score ranges from -0.5 to 1.5: every melodic type gets the 0.5 bonus,
            // mid-register share adds and chordal stacking subtracts.
            float score = TypeBonus(candidate.Type) +
                          MidFraction(candidate.Notes) -
                          SimultaneityFraction(candidate.Notes);
            if (score > best)
            {
                best = score;
                pick = candidate;
            }
        }

        return pick?.TrackId;
    }

    private static bool IsMelodic(TrackType type) =>
        type is not (TrackType.Drums or TrackType.AudioClip);

    private static float TypeBonus(TrackType type) => IsMelodic(type) ? 0.5f : 0f;

    private static float MidFraction(IReadOnlyList<NoteEvent> notes) =>
        Fraction(notes, n => n.MidiNote >= RegisterBands.LowMidi(RegisterBand.Mid) &&
                             n.MidiNote <= RegisterBands.HighMidi(RegisterBand.Mid));

    private static float LowFraction(IReadOnlyList<NoteEvent> notes) =>
        Fraction(notes, n => n.MidiNote <= RegisterBands.HighMidi(RegisterBand.Low));

    /// <summary>The fraction of notes that share their start tick with another note.</summary>
    private static float SimultaneityFraction(IReadOnlyList<NoteEvent> notes)
    {
        if (notes.Count == 0)
        {
            return 0f;
        }

        var startCounts = new Dictionary<long, int>();
        foreach (NoteEvent note in notes)
        {
            startCounts[note.StartTick] = startCounts.GetValueOrDefault(note.StartTick) + 1;
        }

        // A note counts if any other note shares its start, so two notes struck together both
        // count.
        return (float)notes.Count(n => startCounts[n.StartTick] > 1) / notes.Count;
    }

    private static float Fraction(IReadOnlyList<NoteEvent> notes, Func<NoteEvent, bool> predicate) =>
        notes.Count == 0 ? 0f : (float)notes.Count(predicate) / notes.Count;
}
