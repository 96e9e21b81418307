namespace Tortarix.UI.Instruments.Piano;

/// <summary>
/// The mode-side surface used by RectangleSelectionMode (the only mode that
/// currently needs it). Pulled out so the mode platform-touch — invalidating
/// the canvas, showing the duration / velocity tooltips, reading the scroll
/// extents — is mockable from a unit test: a fake implementation can record
/// invalidate calls and tooltip updates without needing a real Avalonia
/// canvas. Concrete grid widgets (PianoRollCanvas, DrumPatternGrid) implement
/// this directly so existing call sites that read properties or use the mode
/// keep compiling.
///
/// <see cref="Interaction"/> is the <see cref="PianoRollInteraction"/>
/// controller the mode owns — it carries every per-mode tuning the mode
/// needs (snap fraction / edge tolerance for the piano roll, no-op for
/// the drum grid) and the zoom + clamp ops that go through it.
/// </summary>
internal interface INoteGridContext
{
    /// <summary>Current draw-resize / effective draw-duration value.
    /// Setter lets a note's resize drag pin a value before it applies.</summary>
    long DrawDuration { get; set; }

    /// <summary>Ghost-cursor tick — where a click or the next diatonic include lands.</summary>
    long InsertCursorTick { get; }

    /// <summary>
    /// The controller holding this grid's snap and edge tolerances, plus the zoom and clamp ops.
    /// </summary>
    PianoRollInteraction Interaction { get; }

    /// <summary>
    /// The tick of the playback cursor, kept apart from the insert cursor and the playhead.
    /// </summary>
    long PlaybackCursorTick { get; }

    /// <summary>Pixel width of the visible viewport.</summary>
    double ViewWidth { get; }

    /// <summary>Invalidate so the next render picks up mutated selection /
    /// duration / cursor state. Concrete impls call their own
    /// <c>Control.InvalidateVisual()</c>.</summary>
    void Invalidate();

    /// <summary>Show a draw-duration tooltip near the cursor. The flag-pane
    /// width selector keeps its own tooltip host so this routes only to the
    /// resize-handle / rect-drag tooltip — Piano's draw-resize and all of
    /// the Drums grid use the latter.</summary>
    void ShowDurationTooltip(long durationTicks);

    /// <summary>Show the hovered/touched note velocity near the cursor.</summary>
    void ShowVelocityTooltip(float velocity);
}
