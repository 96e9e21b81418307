namespace Tortarix.Projects;

using System.Text.Json;
using System.Text.Json.Serialization;


using Tortarix.Core;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;
using Tortarix.Theory.Harmonies;

/// <summary>
/// Ordered chord progression used by generators that operate on harmonic
/// sections independently of the absolute tick-indexed timeline.
/// </summary>
public sealed class HarmonicProgression
{
	/// <summary>Chord slots in playback order.</summary>
	public List<HarmonicSlot> Slots { get => this._slots; }
	/// <summary>
	/// Slots exposes this list directly, so callers add to it in place. Ordering is the callers'
	/// responsibility.
	/// </summary>
	private readonly List<HarmonicSlot> _slots = [];
	/// <summary>Return a copied harmonic progression with a fresh slot list.</summary>
	/// <returns>Copy whose slots are added to a new progression.</returns>
	public HarmonicProgression Clone ()
	{
		HarmonicProgression result = new ();

		// The new list holds the same slot references as this one. Adding or removing slots on the
		// copy leaves the source list unchanged.
		result.Slots.AddRange (this.Slots);
		
		return result;
	}
}

/// <summary>
/// Tick-ordered sequence of chord slots.
/// </summary>
/// <remarks>
/// Slot lengths may vary; the timeline does not enforce contiguity,
/// which lets external importers preserve implied empty regions
/// between chords.
/// </remarks>
public sealed class HarmonicTimeline
{
	/// <summary>
	/// Slots exposes this list directly, so callers must keep it sorted by start tick for
	/// SlotsInRange to stop early correctly.
	/// </summary>
	private readonly List<HarmonicSlot> _slots = [];

	/// <summary>Chord slots sorted by start tick.</summary>
	public List<HarmonicSlot> Slots => this._slots;

	/// <summary>Active chord at <paramref name="tick"/> via
	/// HarmonicSlot.ActiveChordAt.</summary>
	public Chord ChordAt (long tick) => HarmonicSlot.ActiveChordAt (this.Slots, tick);

	/// <summary>Slots that overlap [<paramref name="startTick"/> ..
	/// <paramref name="endTick"/>). A slot straddling the left edge is
	/// included.</summary>
	public IEnumerable<HarmonicSlot> SlotsInRange (long startTick,
		long endTick)
	{
		// Enumeration is lazy, so adding or removing slots while a caller is still iterating
		// throws from the list enumerator.
		foreach (HarmonicSlot slot in this.Slots)
		{
			// Slots that end at or before the range start are skipped, so a slot ending exactly at
			// startTick is excluded while one that straddles it is kept.
			if (slot.EndTick <= startTick)
			{
				continue;
			}

			// Stopping at the first slot starting at or after endTick assumes Slots stays sorted
			// by start tick. An out-of-order slot after this point would be missed.
			if (slot.StartTick >= endTick)
			{
				break;
			}

			yield return slot;
		}
	}

	/// <summary>Return a copied harmonic timeline with a fresh slot list.</summary>
	/// <returns>Copy whose slots are added to a new timeline.</returns>
	public HarmonicTimeline Clone ()
	{
		HarmonicTimeline result = new ();

		// The copy gets its own list but shares the slot references, and it keeps the source
		// order, so the sorted-by-start rule carries over.
		result.Slots.AddRange (this.Slots);
		
		return result;
	}
	/// <summary>The slot active at <paramref name="tick"/>, or
	/// null between slots / past the end.</summary>
	public HarmonicSlot? SlotAt (long tick) =>
		HarmonicSlot.ActiveSlotAt (this.Slots, tick);
}

/// <summary>
/// Editor’s view of a section’s grid extent. Acts as the operational
/// resolution of the rule that authored length is a floor: the
/// pattern model preserves authored content losslessly, the
/// <see cref="GridExtent"/> decides how far the editor displays and
/// whether an edit or playback may push the section beyond its
/// authored length.
/// </summary>
/// <remarks>
/// <para>
/// Changing the extent line never mutates an authored pattern.
/// </para>
/// <para>
/// <c>SectionEndTick = null</c> means unbounded; <c>GrowthLimitTicks
/// null</c> means no growth ceiling. Both default to null — the
/// section behaves like an open-ended grid until the user
/// closes a boundary or imposes a cap.
/// </para>
/// </remarks>
/// <param name="SectionEndTick">Closing tick of the section in
/// absolute ticks since the section began; null means unbounded.
/// Authored content past this tick is preserved but folded into the
/// <see cref="EvolutionState.OutOfExtent"/> bucket until the
/// user reopens the extent.</param>
/// <param name="GrowthLimitTicks">Allowed bar-quantized growth ceiling
/// for playback re-iteration; null means no ceiling.</param>
public sealed record GridExtent (long? SectionEndTick, long? GrowthLimitTicks) : IEquatable<GridExtent>
{
	/// <summary>Editor-default extent (unbounded on both axes).</summary>
	public static readonly GridExtent Unbounded = new (null, null);

	/// <summary>Decide the length the editor should display when the user’s
	/// edit (or playback growth) needs at least <paramref name="requiredEndTick"/>.
	///
	/// Three cases:
	/// - Required end fits inside the current length: returns
	///   <paramref name="currentLengthTicks"/>.
	/// - Required end past current length AND <see cref="SectionEndTick"/>
	///   set: returns null — the caller must fold into
	///   <see cref="EvolutionState.OutOfExtent"/>, so the authored pattern
	///   is preserved.
	/// - Required end past current length AND <see cref="SectionEndTick"/> null:
	///   bar-quantize up to the next bar boundary, cap at
	///   <see cref="GrowthLimitTicks"/> if set; if the quantized length
	///   exceeds the cap, return null.
	/// </summary>
	public long? LengthToHold (long currentLengthTicks, long requiredEndTick)
	{
		// An edit that fits, including one ending exactly at the current length, keeps the current
		// length even when the section is closed or capped.
		if (requiredEndTick <= currentLengthTicks)
		{
			return currentLengthTicks;
		}
		// A closed section never grows here, however far past the current length the edit reaches.
		// A null result tells the caller the extent could not hold it.
		if (this.SectionEndTick is not null)
		{
			return null;
		}

		// Rounds up to the next whole bar. With 1920 ticks per bar, a required end of 1921 gives
		// 3840 and 3840 stays 3840. A very large required end can overflow before the division.
		long quantized = ((requiredEndTick + (SequencerClock.TicksPerBar - 1)) /
			SequencerClock.TicksPerBar) * SequencerClock.TicksPerBar;

		// The cap is checked against the rounded length, not the raw required end. A required end
		// under the cap can still be refused once rounding lifts it past the cap.
		if (this.GrowthLimitTicks is long cap && quantized > cap)
		{
			return null;
		}

		return quantized;
	}
}

/// <summary>
/// Bundle of editor-state inputs sufficient for a transformation to run.
/// Lives in Tortarix.Projects so YantraSE can name it, but carries
/// no UI types.
/// </summary>
/// <param name="Pattern">Authored content the transformation reads.
/// May be null when no editor track is selected; transformations
/// should be defensive.</param>
/// <param name="TrackType">Canonical track archetype.</param>
/// <param name="InstrumentId">Stable instrument identifier.</param>
/// <param name="NativeTrackId">Stable, per-project, dense track id
/// assigned when the editor instantiated the track.</param>
/// <param name="Key">Current musical key.</param>
/// <param name="SectionName">Section name (or "" outside section context).</param>
/// <param name="TrackName">Track name (or "" for undo context tooltips).</param>
/// <param name="Extent">Editor’s section extent — see
/// <see cref="GridExtent"/>.</param>
/// <param name="GhostNotes">Resolved notes of the section's earlier iterations,
/// re-based to the current body's 0-tick origin. Empty when the section has
/// no growth configured.</param>
public sealed record EditorContext (
	ITrackPattern? Pattern,
	TrackType TrackType,
	string InstrumentId,
	int NativeTrackId,
	MusicalKey Key,
	string SectionName,
	string TrackName,
	GridExtent Extent,
	IReadOnlyList<NoteEvent> GhostNotes) : IEquatable<EditorContext>;

/// <summary>
/// Published whenever the working project’s musical key changes.
/// </summary>
/// <param name="Key">New musical key.</param>
public readonly record struct MusicalKeyChangedMessage (MusicalKey Key);

/// <summary>
/// Published whenever a project has been loaded into the working state.
/// Subscribers should handle the null case rather than assuming
/// receipt of the message implies non-null.
/// </summary>
/// <param name="Project">Loaded project, or null on failure.</param>
public readonly record struct ProjectLoadedMessage (Project? Project);
