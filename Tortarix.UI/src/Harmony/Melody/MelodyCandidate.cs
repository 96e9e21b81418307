using Tortarix.Theory.Harmonies;

namespace Tortarix.UI.Harmony.Melody;

/// <summary>
/// A next-note candidate shown on the piano roll at the cursor: pitch, place, length, how well it
/// fits, an optional label of what it does musically, and whether it stands for a rest.
/// </summary>
public readonly record struct MelodyCandidate(
    int MidiNote,
    long StartTick,
    long DurationTicks,
    SuggestionRating Rating,
    string? Label,
    bool IsRestHint);
