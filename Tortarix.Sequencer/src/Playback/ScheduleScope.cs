using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Playback;

/// <summary>
/// The time window and editor-driven voice filter for a (re)rendered section.
/// </summary>
/// <param name="Track">The track whose trigger occurrences feed the pass.</param>
/// <param name="FromTick">Inclusive start tick of the re-rendered window.</param>
/// <param name="EndTick">Exclusive end tick of the re-rendered window.</param>
/// <param name="OnlyRoles">
/// When set, the pass emits only these drum voice roles — a single dragged layer's
/// one-shot refresh. Mutually exclusive with <paramref name="ExcludeRoles"/>; when
/// both are null, the pass emits every role.
/// </param>
/// <param name="ExcludeRoles">
/// When set, the pass emits every drum voice role except these — the ducked-layer
/// refresh, where the ducked layers are replaced separately and must not overlap.
/// </param>
internal sealed record ScheduleScope(
    Track Track,
    long FromTick,
    long EndTick,
    IReadOnlySet<DrumVoiceRole>? OnlyRoles = null,
    IReadOnlySet<DrumVoiceRole>? ExcludeRoles = null)
{
    /// <summary>
    /// Whether a scheduled voice's <c>[StartTick, EndTick)</c> window falls entirely
    /// outside this scope's window — such voices contribute no events and are skipped.
    /// </summary>
    public bool IsOutsideWindow(long startTick, long endTick) =>
        startTick >= EndTick || endTick < FromTick;
}
