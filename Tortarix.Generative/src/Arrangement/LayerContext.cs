using System;
using System.Collections.Generic;
using Tortarix.Generative.Background;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Arrangement;

/// <summary>
/// What counts as busy at a step: expected onsets competing for the ear. Derived from these layers alone, so
/// the same grid reads identically whichever layer asks — the point is one shared thermometer.
/// </summary>
public sealed class OnsetField
{
    private const int Steps = 16;
    private readonly float[] _load = new float[Steps];

    /// <summary>Load at which a step is considered taken up.</summary>
    public const float BusyLoad = 1.0f;

    /// <param name="notes">Grid-relative events across the whole form.</param>
    /// <param name="lengthTicks">The form's length, to bring the totals back down to an expected-onsets-per-step average.</param>
    public OnsetField(IReadOnlyList<NoteEvent> notes, long lengthTicks)
    {
        // Dividing by bar count makes load an average per bar; forms under one bar count as one
        // bar.
        float bars = Math.Max(1f, (float)lengthTicks / SequencerClock.TicksPerBar);
        foreach (NoteEvent note in notes)
        {
            // Only onsets count; a note's duration adds nothing to later steps.
            _load[StepOf(note.StartTick)] += 1f / bars;
        }
    }

    public float LoadAt(int step) => _load[Math.Clamp(step, 0, Steps - 1)];

    /// <summary>
    /// Ticks outside the bar, including negative ones, wrap into the bar before the step is chosen.
    /// </summary>
    public float LoadAtTick(long tick) => _load[StepOf(tick)];

    /// <summary>
    /// This test uses 0.5, below BusyLoad, so a step can be busy without being taken up.
    /// </summary>
    public bool IsBusyAt(int step) => LoadAt(step) >= 0.5f;

    /// <summary>
    /// Double modulo maps negative ticks into 0..TicksPerBar; steps are 120 ticks each, clamped to
    /// 0..15.
    /// </summary>
    private static int StepOf(long tick) => Math.Clamp((int)(((tick % SequencerClock.TicksPerBar) + SequencerClock.TicksPerBar) % SequencerClock.TicksPerBar / SequencerClock.SixteenthNote), 0, Steps - 1);
}

/// <summary>
/// What a layer may know about the layers demonstrated before it. An immutable value rather than mutable
/// guild state: two guilds handed the same master seed and, henceforth, the same context, write the same
/// grid — the first guild is still allowed to run first, but nothing it left behind is how it decides.
/// </summary>
public sealed record LayerContext
{
    /// <summary>
    /// A shared instance works because every property is init-only with empty defaults.
    /// </summary>
    public static readonly LayerContext Empty = new();

    public IReadOnlyList<NoteEvent> DirectionNotes { get; init; } = Array.Empty<NoteEvent>();
    public IReadOnlyList<NoteEvent> MovementNotes { get; init; } = Array.Empty<NoteEvent>();
    public IReadOnlyList<NoteEvent> PercussionOnsets { get; init; } = Array.Empty<NoteEvent>();
    public IReadOnlyList<NoteEvent> BackgroundNotes { get; init; } = Array.Empty<NoteEvent>();
}
