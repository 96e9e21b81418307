/*
 * A piano-roll control that draws a pattern and its guide overlays, turns pointer and wheel input
 * into note edits, and plays notes through an optional MIDI output. Setters for PlayableRange and
 * Extent copy their values into the shared PianoRollInteraction, and ShowEffects reads and writes
 * the renderer's own flag, so drawing and editing use the same settings. Pointer moves are offered
 * to handlers in a fixed order: the contour overlay, then melody candidates, then a held preview
 * key, then note interaction, effect tooltips and grade hover. The first handler that consumes the
 * event stops the rest. Render applies any pending vertical centering and playhead follow, builds
 * overlay data from the genre, chord-strip and recommendation services, and then hands drawing to
 * the renderer. A right-click menu offers effect, to-chord, slice and stutter actions; each acts
 * on the current selection or the clicked note and writes into the pattern's effect layer or
 * raises the grid's note events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Tortarix.Audio.Effects;
using Tortarix.Core;
using Tortarix.Core.Effects;
using Tortarix.Generative.Grading;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Theme;
using Tortarix.Genre;
using Tortarix.Genre.Model;
using Tortarix.UI.Harmony.Grading;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Contour;
using Tortarix.UI.Instruments.Shared;
using System.Collections.Immutable;

namespace Tortarix.UI.Instruments.Piano;

public sealed partial class NoteGrid : Control, INoteEditTarget, INoteGridContext
{
    /// <summary>
    /// Chord qualities offered by the "To Chord" submenu, in menu order; ChordQualityLabel supplies
    /// each caption.
    /// </summary>
    private static readonly ChordQuality[] ToChordQualities =
    [
        ChordQuality.Major, ChordQuality.Minor,
        ChordQuality.Diminished, ChordQuality.Augmented,
        ChordQuality.Sus2, ChordQuality.Sus4,
        ChordQuality.Major7, ChordQuality.Minor7, ChordQuality.Dominant7
    ];

    /// <summary>
    /// Number of empty bars added past the score end when no section end is declared, so notes can
    /// be drawn beyond the last bar.
    /// </summary>
    private const int TrailingBars = 4;

    private readonly PianoRollRenderer _renderer = new();
    private readonly EditorServices _editorServices;

    /// <summary>
    /// Shared with INoteGridContext and the renderer; it holds the selection, hit testing, cursors,
    /// and the copies of PlayableRange and Extent that the setters below keep in sync.
    /// </summary>
    internal readonly PianoRollInteraction Interaction = new();
    private bool _initialScrollDone;
    /// <summary>
    /// Length in ticks used for newly drawn notes. The setter raises DrawDurationChanged only when
    /// the value actually changes.
    /// </summary>
    private long _drawDuration = 480L;
    /// <summary>
    /// Owns the pending hide timer of the last auto-hide tooltip. It is replaced on every call, so
    /// only the newest tooltip's timer can close it.
    /// </summary>
    private CancellationTokenSource? _tooltipCts;
    /// <summary>
    /// Set and cleared together with _gradeHoverText by UpdateGradeHover and ClearGradeHover, then
    /// passed to the renderer through the overlay data.
    /// </summary>
    private NoteEvent? _gradeHoverNote;
    private string? _gradeHoverText;
    private (int Low, int High) _playableRange = (-1, -1);
    /// <summary>
    /// -1 means no preview key is sounding. Any other value is the MIDI note being previewed: while
    /// it is set, pointer moves only retarget it and release only stops it.
    /// </summary>
    private int _previewMidiNote = -1;

    internal NoteGrid(EditorServices editorServices)
    {
        _editorServices = editorServices;
        ClipToBounds = true;
        // Repaints on theme change so palette colours are picked up.
        KiwiPalette.ThemeChanged += () => InvalidateVisual();

        // Re-raises the interaction's edit events from the grid, so outside listeners subscribe
        // here instead of on Interaction.
        Interaction.NoteAdded += note => NoteAdded?.Invoke(note);
        Interaction.NoteRemoved += note => NoteRemoved?.Invoke(note);
        Interaction.NoteModified += (orig, mod) => NoteModified?.Invoke(orig, mod);
        Interaction.Pointer.ContextMenuRequested += ShowNoteEffectMenu;
        // This second NoteAdded handler was subscribed after the forwarding one, so external
        // listeners are notified before the new note is auditioned. Without an output or
        // instrument id it only logs a warning.
        Interaction.NoteAdded += note =>
        {
            var output = MidiOutput;
            if (output is null) { Logger.Warn("[NoteGrid] Audition skipped — MidiOutput is null"); return; }
            var id = InstrumentId;
            if (string.IsNullOrEmpty(id)) { Logger.Warn("[NoteGrid] Audition skipped — InstrumentId is empty"); return; }
            // Audition length is capped at 480 ticks: a 1920-tick note sounds for 480 ticks, a
            // 240-tick note for its full 240.
            var dur = Math.Min(note.DurationTicks, 480L);
            output.NoteOn(TrackId, id, note.MidiNote, 0.75f, Articulation.Sustain, dur);
        };
    }

    public bool AutoScrollEnabled { get; set; }
    public MusicalKey? CurrentKey { get; set; }
    /// <summary>
    /// Only values above zero draw the countdown overlay; -1 and 0 draw nothing.
    /// </summary>
    public int CountdownBeats { get; set; } = -1;
    public IReadOnlyList<NoteEvent>? GhostNotes { get; set; }
    public int HintOctave { get; set; } = 4;
    public string InstrumentId { get; set; } = "";
    public IMidiOutput? MidiOutput { get; set; }
    /// <summary>
    /// -1 means no playhead. Auto-scroll only runs when this is zero or more.
    /// </summary>
    public long PlayheadTick { get; set; } = -1;
    /// <summary>
    /// The setter also writes Interaction.PlayableRange, so the range that is drawn and the range
    /// used for editing cannot drift apart.
    /// </summary>
    public (int Low, int High) PlayableRange
    {
        get => _playableRange;
        set { _playableRange = value; Interaction.PlayableRange = value; }
    }

    public bool ScaleFocusMode { get; set; } = true;
    public IReadOnlyList<NoteEvent>? PreviewNotes { get; set; }
    private GridExtent _extent = GridExtent.Unbounded;
    /// <summary>
    /// The setter mirrors into Interaction.Extent, which the interaction uses alongside
    /// AllowsInsertAt.
    /// </summary>
    public GridExtent Extent
    {
        get => _extent;
        set { _extent = value; Interaction.Extent = value; }
    }
    public Tortarix.Genre.Model.SectionRole? SectionRole { get; set; }
    public bool ShowDensityRange { get; set; } = true;
    public bool ShowEffects
    {
        get => _renderer.ShowEffects;
        set => _renderer.ShowEffects = value;
    }

    private bool _showGuides = true;
    public bool ShowGuides
    {
        get => _showGuides;
        set
        {
            // Skipping equal values avoids a redundant repaint.
            if (_showGuides == value) return;
            _showGuides = value;
            InvalidateVisual();
        }
    }

    public bool ShowMelodyTint { get; set; } = true;
    public int TrackId { get; set; }

    public ImmutableArray<MelodyCandidate> Candidates { get; set; } = [];
    private MelodyCandidate? _hoveredCandidate;
    public SectionGrade? CurrentGrade { get; set; }
    public event Action<MelodyCandidate>? CandidateCommitted;
    public PianoRollViewport? Viewport { get; set; }
    internal ContourOverlay? Contour { get; set; }
    internal int? PendingCenterMidi { get; set; }
    public Pattern? Pattern { get; set; }
    public bool ReadOnly { get; set; }

    public event Action<NoteEvent>? NoteAdded;
    public event Action<NoteEvent, NoteEvent>? NoteModified;
    public event Action<NoteEvent>? NoteRemoved;


    PianoRollInteraction INoteGridContext.Interaction => Interaction;
    double INoteGridContext.ViewWidth => Bounds.Width;
    void INoteGridContext.ShowVelocityTooltip(float velocity) => ShowVelocityTooltip(velocity);
    void INoteGridContext.ShowDurationTooltip(long durationTicks) => ShowDurationTooltip(durationTicks);
    void INoteGridContext.Invalidate() => InvalidateVisual();
    public long DrawDuration
    {
        get => _drawDuration;
        set
        {
            if (_drawDuration == value) return;
            _drawDuration = value;
            DrawDurationChanged?.Invoke(value);
        }
    }
    /// <summary>
    /// Recomputed from Interaction on every read, so it follows the current pattern and selection
    /// without caching.
    /// </summary>
    public long InsertCursorTick => Interaction.GetInsertTick(Pattern);
    public long PlaybackCursorTick
    {
        get => Interaction.PlaybackCursorTick;
        // Repaints at once so the moved playback cursor shows without waiting for another change.
        set { Interaction.PlaybackCursorTick = value; InvalidateVisual(); }
    }

    /// <summary>
    /// The length the view may scroll across: the end of the score plus a trailing gutter of
    /// empty bars, capped by the growth limit. A declared section never scrolls past its end.
    /// </summary>
    private long ScrollableLengthTicks
    {
        get
        {
            var length = Pattern?.LengthTicks ?? 0L;
            // A declared section has its layout fixed — nothing grows past the end of it.
            if (Extent.SectionEndTick is not null)
                return length;
            // With a 16-bar pattern and no section end, the view can scroll to 20 bars, or less if
            // GrowthLimitTicks is smaller. A null pattern still gets the 4-bar gutter.
            var grown = length + TrailingBars * SequencerClock.TicksPerBar;
            return Extent.GrowthLimitTicks is { } cap ? Math.Min(grown, cap) : grown;
        }
    }

    /// <summary>
    /// Returns false for a null pattern or a negative tick. Any start inside the current length is
    /// accepted without checking where the note ends. A start past the end asks Extent for a length
    /// that holds tick + durationTicks; if one is given, the pattern is resized to it, so a
    /// successful call can lengthen the pattern as a side effect.
    /// </summary>
    public bool AllowsInsertAt(long tick, long durationTicks)
    {
        var pattern = Pattern;
        if (pattern is null)
            return false;
        if (tick < 0)
            return false;
        if (tick < pattern.LengthTicks)
            return true;      // an existing bar
        if (Extent.LengthToHold(pattern.LengthTicks, tick + durationTicks) is not { } length)
            return false;     // the section — or the undeclared-score recording limit — is full
        // Growing the pattern here, before the caller inserts, is what lets a note begin in a bar
        // that did not exist yet.
        pattern.Resize(length);
        return true;
    }

    public override void Render(DrawingContext ctx)
    {
        // Without a viewport nothing is drawn and no scroll state is touched.
        var vp = Viewport;
        if (vp is null) return;

        // Centering waits until the control has a height, because CenterOnMidi uses Bounds.Height.
        // It runs once after the first layout and again whenever PendingCenterMidi is set, falling
        // back to MIDI note 66.
        if (Bounds.Height > 0 && (!_initialScrollDone || PendingCenterMidi is not null))
        {
            var center = PendingCenterMidi ?? 66;
            PendingCenterMidi = null;
            vp.CenterOnMidi(center, Bounds.Height);
            vp.ClampScroll(Bounds.Size, ScrollableLengthTicks);
            _initialScrollDone = true;
            // Posted instead of invoked directly, so listeners run after this render pass rather
            // than inside it.
            Dispatcher.UIThread.Post(() => ViewportChanged?.Invoke());
        }

        if (AutoScrollEnabled && PlayheadTick >= 0)
        {
            // Moves ScrollX by the playhead's offset from the view centre, then clamps. With the
            // playhead at x=900 in a 600-wide view, ScrollX grows by 600 and the playhead lands in
            // the middle.
            var x = vp.TickToX(PlayheadTick);
            var targetX = x - Bounds.Width / 2;
            vp.ScrollX += targetX;
            vp.ClampScroll(Bounds.Size, ScrollableLengthTicks);
        }

        // Overlay data is built before the renderer flags are set. Scale focus is only enabled
        // when guides are shown.
        var overlayData = BuildOverlayRenderData();
        _renderer.ShowGuides = _showGuides;
        _renderer.ScaleFocusMode = _showGuides && ScaleFocusMode;
        _renderer.PlayableRange = PlayableRange;
        // The section end falls back to the pattern length, then 0. The raw SectionEndTick is also
        // passed, so the renderer can tell a declared section from an open score.
        var sectionEnd = Extent.SectionEndTick ?? Pattern?.LengthTicks ?? 0;
        _renderer.Render(ctx, Bounds.Size, vp, Pattern, sectionEnd,
            Extent.SectionEndTick, ScrollableLengthTicks, CurrentKey, Interaction, overlayData,
            PlayheadTick, InsertCursorTick, Interaction.PlaybackCursorTick, GhostNotes, DrawDuration, PreviewNotes);

        // The contour is drawn after the piano roll so it sits on top, and the countdown is drawn
        // last, above everything.
        Contour?.Render(ctx, vp, sectionEnd);

        if (CountdownBeats > 0)
            DrawCountdownOverlay(ctx, Bounds.Size, CountdownBeats);
    }

    public event Action? ViewportChanged;

    /// <summary>
    /// Takes all the space offered; the viewport handles scrolling inside it.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => availableSize;

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        // A contour drag consumes the move, so no hover, preview or note handling runs under it.
        if (Viewport is { } cvp && Contour is { } contourOv &&
            contourOv.OnPointerMoved(e, cvp, Extent.SectionEndTick ?? Pattern?.LengthTicks ?? 0))
        {
            InvalidateVisual();
            return;
        }

        var pos = e.GetPosition(this);

        // Candidate audition and repaint happen only when the hovered candidate changes, not on
        // every move over the same one. Rest hints are never auditioned.
        if (Viewport is { } vpCand && !Candidates.IsDefaultOrEmpty)
        {
            var hit = HitTestCandidate(pos, vpCand);
            if (!Equals(hit, _hoveredCandidate))
            {
                _hoveredCandidate = hit;
                if (hit is { } c && !c.IsRestHint)
                    AuditionCandidate(c);
                InvalidateVisual();
            }
            // While any candidate is under the pointer, the notes beneath it are not hovered or
            // edited.
            if (hit is not null)
                return;
        }

        // While a preview key sounds, each move retargets it only when the pointer enters a
        // different visible key row. Rows are the range LowestMidi up to (not including)
        // LowestMidi + KeyCount. The method then returns whether or not the key changed.
        if (_previewMidiNote >= 0)
        {
            var vp2 = Viewport;
            if (vp2 is not null)
            {
                var newNote = vp2.YToMidi(pos.Y);
                if (newNote >= vp2.LowestMidi && newNote < vp2.LowestMidi + vp2.KeyCount && newNote != _previewMidiNote)
                {
                    PreviewNoteOff();
                    PreviewNoteOn(newNote);
                }
            }
            return;
        }

        if (Viewport is not { } vp) return;

        // Shift is passed as the preview flag for the interaction's drag handling.
        var previewShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (Interaction.HandlePointerMoved(pos, vp, CurrentKey, previewShift))
        {
            InvalidateVisual();
            return;
        }

        // The hover cursor is only refreshed when no drag or resize consumed the move.
        Cursor = new Cursor(Interaction.GetHoverCursor(pos, vp, Pattern));

        // With effects shown, a note under the pointer that has overrides gets a tooltip with one
        // line per override, "Name" or "Name: Preset". The early return skips the grade hover
        // update for that move.
        if (Pattern is not null && ShowEffects)
        {
            var note = Interaction.HitTestNote(pos, vp, Pattern, out _);
            if (note is not null)
            {
                var idx = Pattern.IndexOf(note.Value);
                if (idx >= 0)
                {
                    var overrides = Pattern.EffectLayer.GetOverrides(idx);
                    if (overrides.Count > 0)
                    {
                        var lines = overrides.Select(o =>
                        {
                            var name = EffectCatalog.Get(o.Slot).Name;
                            return string.IsNullOrEmpty(o.PresetName) ? name : $"{name}: {o.PresetName}";
                        });
                        ToolTip.SetTip(this, string.Join("\n", lines));
                        ToolTip.SetIsOpen(this, true);
                        return;
                    }
                }
            }
            // Closes the effect tooltip when the pointer is over no note, or over a note without
            // overrides.
            ToolTip.SetIsOpen(this, false);
        }

        UpdateGradeHover(pos, vp);
    }

    /// <summary>
    /// Needs both a pattern and a grade; otherwise any grade hover is cleared. A repaint happens
    /// only when the hovered note changes, so small moves within one note cost nothing.
    /// </summary>
    private void UpdateGradeHover(Point pos, PianoRollViewport viewport)
    {
        if (Pattern is null || CurrentGrade is null)
        {
            ClearGradeHover();
            return;
        }
        var note = Interaction.HitTestNote(pos, viewport, Pattern, out _);
        var text = note is { } n ? TryGetGradeExplanation(Pattern, CurrentGrade, n) : null;
        if (text is null)
        {
            ClearGradeHover();
            return;
        }
        if (_gradeHoverNote is { } prev && prev.Equals(note!.Value))
            return;
        _gradeHoverNote = note;
        _gradeHoverText = text;
        InvalidateVisual();
    }

    private void ClearGradeHover()
    {
        if (_gradeHoverNote is null)
            return;
        _gradeHoverNote = null;
        _gradeHoverText = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Grade entries are matched to notes by position in start-tick order, so the counts must
    /// agree. With five events and five grade notes, the note that starts third maps to
    /// grade.Notes[2]. Any count mismatch, such as a note added since grading, yields null.
    /// </summary>
    private static string? TryGetGradeExplanation(Pattern pattern, SectionGrade grade, NoteEvent note)
    {
        if (grade.Notes.Count == 0)
            return null;
        // OrderBy is stable, so notes with equal start ticks keep their order from Events. IndexOf
        // returns the first equal note, so duplicates map to the earlier index.
        var ordered = pattern.Events.OrderBy(n => n.StartTick).ToList();
        if (ordered.Count != grade.Notes.Count)
            return null;
        var index = ordered.IndexOf(note);
        if (index < 0)
            return null;
        return GradeExplanations.Explain(grade.Notes[index]);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Read-only mode ignores every press, including contour edits and candidate commits.
        if (ReadOnly) return;

        if (Viewport is { } cvp && Contour is { } contourOv &&
            contourOv.OnPointerPressed(e, cvp, Extent.SectionEndTick ?? Pattern?.LengthTicks ?? 0))
        {
            // Capturing keeps the drag's moves and the release on this control even when the
            // pointer leaves it.
            e.Pointer.Capture(this);
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        var pos = e.GetPosition(this);
        var isRightClick = e.GetCurrentPoint(this).Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed;
        if (Viewport is not { } vp) return;

        // A left click on a candidate commits it and clears the hover, so the committed candidate
        // is not drawn as highlighted.
        if (!isRightClick && !Candidates.IsDefaultOrEmpty)
        {
            var hit = HitTestCandidate(pos, vp);
            if (hit is { } committed)
            {
                CandidateCommitted?.Invoke(committed);
                _hoveredCandidate = null;
                e.Pointer.Capture(this);
                e.Handled = true;
                InvalidateVisual();
                return;
            }
        }

        if (Pattern is null) return;

        // The selection is saved before the interaction handles the press, to detect a click on
        // the note that was already selected.
        var prevSelected = Interaction.SelectedNote;
        var over = Interaction.HandlePointerPressed(pos, vp, Pattern, CurrentKey!, DrawDuration, isRightClick, e.KeyModifiers);

        // Only a single left click on the already-selected note replays it, at its own velocity
        // and capped at 480 ticks. Double clicks and right clicks stay silent.
        if (!isRightClick && e.ClickCount < 2)
        {
            if (Interaction.SelectedNote is { } curSelected && prevSelected is { } prev &&
                Interaction.SelectedNote!.Value.Equals(prev))
            {
                var note = Interaction.SelectedNote.Value;
                var dur = Math.Min(note.DurationTicks, 480L);
                MidiOutput?.NoteOn(TrackId, InstrumentId, note.MidiNote, note.Velocity, Articulation.Sustain, dur);
            }
        }

        // Capture is taken when the interaction reports a hit, or while a preview key sounds, so
        // the release reaches OnPointerReleased.
        if (over || _previewMidiNote >= 0)
            e.Pointer.Capture(this);
        if (isRightClick)
            e.Handled = true;

        InvalidateVisual();
    }

    /// <summary>
    /// Leaving the control drops candidate and grade hover. It repaints for the candidate only if
    /// one was actually hovered.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        var hadCandidate = _hoveredCandidate is not null;
        _hoveredCandidate = null;
        if (hadCandidate) InvalidateVisual();
        ClearGradeHover();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (ReadOnly) return;

        // Resolved once and used for the contour hit, with the same fallback order as Render.
        var sectionEndTick = Extent.SectionEndTick ?? Pattern?.LengthTicks ?? 0;

        if (Viewport is { } cvp && Contour is { } contourOvRelease &&
            contourOvRelease.OnPointerReleased(e, cvp, sectionEndTick))
        {
            e.Pointer.Capture(null);
            InvalidateVisual();
            return;
        }

        // A press that only previewed a key ends here: the note is stopped and no edit is
        // committed.
        if (_previewMidiNote >= 0)
        {
            PreviewNoteOff();
            e.Pointer.Capture(null);
            return;
        }

        if (Pattern is null) return;

        // Shift at release is passed to the interaction, which finishes the drag or resize started
        // on press.
        Interaction.HandlePointerReleased(Pattern, Viewport!, CurrentKey!,
            e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        e.Pointer.Capture(null);
        InvalidateVisual();
    }

    /// <summary>
    /// Ctrl zooms both axes around the pointer and Alt zooms only vertically, by 1.15 per notch in
    /// or out; only the sign of the delta matters. Shift scrolls 60 pixels per delta unit
    /// horizontally. A plain wheel first tries to change the velocity of the note under the
    /// pointer, and otherwise scrolls three rows per unit.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (Pattern is null || Viewport is not { } vp) return;

        var pos = e.GetPosition(this);
        var delta = e.Delta.Y;

        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var zf = delta > 0 ? 1.15 : 1.0 / 1.15;
            vp.ZoomHorizontal(zf, pos.X);
            vp.ZoomVertical(zf, pos.Y);
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            vp.ZoomVertical(delta > 0 ? 1.15 : 1.0 / 1.15, pos.Y);
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            vp.ScrollBy(-delta * 60, 0);
        }
        else
        {
            if (!ReadOnly)
            {
                // Each notch changes velocity by 0.05 in the wheel's direction, whatever the
                // delta's size. The vertical scroll is skipped when a note took the change.
                var velDelta = 0.05f * Math.Sign(delta);
                if (Interaction.HandleWheelVelocity(pos, vp, Pattern, velDelta) is { } v)
                {
                    ShowVelocityTooltip(v);
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
            }
            vp.ScrollBy(0, -delta * vp.RowHeight * 3);
        }

        // Every zoom or scroll branch ends with a clamp, so the view never leaves the scrollable
        // length.
        vp.ClampScroll(Bounds.Size, ScrollableLengthTicks);
        ViewportChanged?.Invoke();
        InvalidateVisual();
        e.Handled = true;
    }
    internal event Action<long>? DrawDurationChanged;

    internal void ShowDurationTooltip(long durationTicks)
    {
        // Falls back to raw ticks when the clock has no name for the duration, e.g. "dur: 700
        // ticks".
        var label = SequencerClock.DurationLabel(durationTicks) ?? $"{durationTicks} ticks";
        ShowAutoHideTooltip($"dur: {label}");
    }

    internal void ShowVelocityTooltip(float velocity)
    {
        // The cast truncates, so a velocity of 0.756 shows as 75%.
        var pct = (int)(velocity * 100);
        ShowAutoHideTooltip($"vel: {pct}%");
    }

    /// <summary>
    /// Builds parameters Macro0..MacroN-1 from the descriptor's defaults and applies one override
    /// to each selected note found in the pattern. An existing override in the same slot is
    /// replaced: all overrides are cleared, the other slots are re-added in order, and the new one
    /// is appended.
    /// </summary>
    private void ApplyEffectToSelected(AudioEffectSlot slot, string presetName, EffectDescriptor desc)
    {
        if (Pattern is null) return;
        var values = new Dictionary<string, float>();
        for (var i = 0; i < desc.Macros.Count; i++)
            values[$"Macro{i}"] = desc.Macros[i].Default;

        var ov = new NoteEffectOverride
        {
            Slot = slot, Enabled = true, PresetName = presetName, Parameters = values
        };
        foreach (var sn in Interaction.SelectedNotes)
        {
            var idx = Pattern.IndexOf(sn);
            if (idx < 0) continue;

            var existing = Pattern.EffectLayer.GetOverrides(idx);
            if (existing.Any(o => o.Slot == slot))
            {
                Pattern.EffectLayer.ClearOverrides(idx);
                foreach (var o in existing)
                    if (o.Slot != slot) Pattern.EffectLayer.AddOverride(idx, o);
            }

            Pattern.EffectLayer.AddOverride(idx, ov);
        }

        InvalidateVisual();
    }

    /// <summary>
    /// Selected notes are ordered by start tick, so the subdivisions move from startSubdivisions on
    /// the earliest note to endSubdivisions on the latest. Decay 0.3, gate 0.8 and a linear curve
    /// are fixed.
    /// </summary>
    private void ApplyStutterProgression(int startSubdivisions, int endSubdivisions)
    {
        if (Pattern is null) return;
        var sorted = Interaction.SelectedNotes
            .Select(n => Pattern.IndexOf(n))
            .Where(i => i >= 0)
            .OrderBy(i => Pattern.Events[i].StartTick)
            .ToList();
        // With no selected note left in the pattern, the service is not called.
        if (sorted.Count == 0) return;
        _editorServices.NoteEffects.ApplyStutterProgression(
            Pattern, sorted, startSubdivisions, endSubdivisions,
            velocityDecay: 0.3f, gatePercent: 0.8f, StutterVelocityCurve.Linear);
        InvalidateVisual();
    }

    /// <summary>
    /// Each selected note gets the same stutter on its own, with a fixed 0.8 gate; notes not found
    /// in the pattern are skipped.
    /// </summary>
    private void ApplyUniformStutter(int subdivisions, float decay = 0.3f,
        StutterVelocityCurve curve = StutterVelocityCurve.Linear)
    {
        if (Pattern is null) return;
        var service = _editorServices.NoteEffects;
        foreach (var sn in Interaction.SelectedNotes)
        {
            var idx = Pattern.IndexOf(sn);
            if (idx < 0) continue;
            service.ApplyStutter(Pattern, idx, subdivisions, decay, 0.8f, curve);
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Phrase roles and phrase length are resolved only when guides are shown and a genre is
    /// active; otherwise they stay empty and zero. A 4-bar phrase gives 4 × TicksPerBar ticks. The
    /// melody tint and density range likewise depend on the guides switch.
    /// </summary>
    private OverlayRenderData BuildOverlayRenderData()
    {
        var service = _editorServices.Recommendations;
        var genre = _editorServices.Genre.ActiveGenre;
        var chordStrip = _editorServices.ChordStrip;
        var progression = chordStrip.CurrentProgression;

        var showGuides = _showGuides;
        ImmutableArray<string> seed = ImmutableArray<string>.Empty;
        long phraseTicks = 0L;
        if (showGuides && genre is not null)
        {
            var sectionDef = ResolveSectionDefinition(genre);
            var tension = GenreProfileExtensions.ResolveTensionCurve(genre, sectionDef);
            seed = PhraseRoleLabels.Resolve(tension);
            phraseTicks = GenreProfileExtensions.ResolvePhraseLengthBars(genre, sectionDef) * SequencerClock.TicksPerBar;
        }
        return new OverlayRenderData
        {
            ChordProgression = progression,
            Scale = CurrentKey?.Scale,
            HintOctave = HintOctave,
            LastMidiNote = service.LastMidiNote,
            MaxLeapSemitones = genre?.MaxLeapSemitones ?? 0,
            ShowMelodyTint = showGuides && ShowMelodyTint,
            ShowDensityRange = showGuides && ShowDensityRange && genre is not null,
            PhraseRoles = seed,
            PhraseLengthTicks = phraseTicks,
            Candidates = Candidates,
            HoveredCandidate = _hoveredCandidate,
            Grade = CurrentGrade,
            GradeHoverNote = _gradeHoverNote,
            GradeHoverText = _gradeHoverText
        };
    }

    /// <summary>
    /// Candidates audition at velocity 0.7 and for at most 480 ticks. Without an output or
    /// instrument id nothing plays.
    /// </summary>
    private void AuditionCandidate(MelodyCandidate candidate)
    {
        var output = MidiOutput;
        if (output is null) return;
        var inst = InstrumentId;
        if (string.IsNullOrEmpty(inst)) return;
        var dur = Math.Min(candidate.DurationTicks, 480L);
        output.NoteOn(TrackId, inst, candidate.MidiNote, 0.7f, Articulation.Sustain, dur);
    }

    /// <summary>
    /// Returns the first candidate in list order whose rectangle contains the point, so list order
    /// decides which of two overlapping candidates is hit.
    /// </summary>
    private MelodyCandidate? HitTestCandidate(Point pos, PianoRollViewport vp)
    {
        if (Candidates.IsDefaultOrEmpty) return null;
        foreach (var c in Candidates)
        {
            var rect = NoteRenderer.CandidateRect(vp, c);
            if (rect.Contains(pos)) return c;
        }
        return null;
    }

    /// <summary>
    /// Null without a section role or a section of that role; with several matches the first one
    /// wins.
    /// </summary>
    private SectionDefinition? ResolveSectionDefinition(GenreProfile genre)
    {
        if (SectionRole is not { } role)
            return null;
        return genre.SongStructure.AvailableSections.FirstOrDefault(s => s.Role == role);
    }

    private void BuildToChordMenu(ContextMenu menu, NoteEvent baseNote)
    {
        var parent = new MenuItem { Header = "To Chord" };
        foreach (var q in ToChordQualities)
        {
            var captured = q;
            var item = new MenuItem { Header = ChordQualityLabel(q) };
            item.Click += (_, _) => ConvertNoteToChord(baseNote, captured);
            parent.Items.Add(item);
        }
        menu.Items.Add(parent);
    }

    /// <summary>
    /// Removal events are raised before additions, so listeners drop the base note before they see
    /// the chord notes.
    /// </summary>
    private void ConvertNoteToChord(NoteEvent baseNote, ChordQuality quality)
    {
        if (Pattern is null) return;
        var result = Interaction.ConvertToChord(Pattern, baseNote, quality);
        foreach (var n in result.Removed) NoteRemoved?.Invoke(n);
        foreach (var n in result.Added) NoteAdded?.Invoke(n);
        InvalidateVisual();
    }

    private static string ChordQualityLabel(ChordQuality quality) => quality switch
    {
        ChordQuality.Major => "Major",
        ChordQuality.Minor => "Minor",
        ChordQuality.Diminished => "Diminished",
        ChordQuality.Augmented => "Augmented",
        ChordQuality.Sus2 => "Sus2",
        ChordQuality.Sus4 => "Sus4",
        ChordQuality.Major7 => "Major 7th",
        ChordQuality.Minor7 => "Minor 7th",
        ChordQuality.Dominant7 => "Dominant 7th",
        _ => quality.ToString()
    };

    /// <summary>
    /// Lists durations from the second-to-last entry down to the first, so the last entry of
    /// SequencerClock.Durations is never offered and items appear in reverse order.
    /// </summary>
    private void BuildSliceMenu(ContextMenu menu)
    {
        var parent = new MenuItem { Header = "Slice" };
        for (var i = SequencerClock.Durations.Length - 2; i >= 0; i--)
        {
            var dur = SequencerClock.Durations[i];
            var label = SequencerClock.DurationLabels[i];
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => SliceSelected(dur);
            parent.Items.Add(item);
        }
        menu.Items.Add(parent);
    }

    private void SliceSelected(long sliceDuration)
    {
        if (Pattern is null) return;
        var result = Interaction.SliceSelectedNotes(Pattern, sliceDuration);
        // An empty removal list means nothing was sliced, so no events are raised and no repaint
        // happens.
        if (result.Removed.Length == 0) return;
        foreach (var n in result.Removed) NoteRemoved?.Invoke(n);
        foreach (var n in result.Added) NoteAdded?.Invoke(n);
        InvalidateVisual();
    }

    private void BuildStutterMenu(ContextMenu menu)
    {
        var parent = new MenuItem { Header = "Stutter" };

        var uniform = new MenuItem { Header = "Uniform" };
        foreach (var m in new[] { 2, 3, 4, 6, 8, 16 })
        {
            var val = m;
            var item = new MenuItem { Header = $"×{val}" };
            item.Click += (_, _) => ApplyUniformStutter(val);
            uniform.Items.Add(item);
        }
        parent.Items.Add(uniform);

        // Build-Up spreads subdivisions across several notes, so it is offered only when more than
        // one note is selected.
        if (Interaction.SelectedNotes.Count > 1)
        {
            var progression = new MenuItem { Header = "Build-Up" };
            var presets = new[] { (2, 8, "2→8"), (2, 16, "2→16"), (4, 16, "4→16") };
            foreach (var (start, end, label) in presets)
            {
                var s = start;
                var e = end;
                var item = new MenuItem { Header = label };
                item.Click += (_, _) => ApplyStutterProgression(s, e);
                progression.Items.Add(item);
            }
            parent.Items.Add(progression);
        }

        parent.Items.Add(new Separator());

        // Each curve item applies a ×4 uniform stutter with 0.3 decay, using that velocity curve.
        var curve = new MenuItem { Header = "Curve" };
        foreach (var c in Enum.GetValues<StutterVelocityCurve>())
        {
            var val = c;
            var label = c switch
            {
                StutterVelocityCurve.Linear => "Decay (Linear)",
                StutterVelocityCurve.Exponential => "Decay (Echo)",
                StutterVelocityCurve.Ramp => "Build-Up",
                _ => c.ToString()
            };
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => ApplyUniformStutter(4, 0.3f, val);
            curve.Items.Add(item);
        }
        parent.Items.Add(curve);

        parent.Items.Add(new Separator());

        var removeItem = new MenuItem { Header = "Remove Stutter" };
        removeItem.Click += (_, _) => RemoveStutterFromSelected();
        parent.Items.Add(removeItem);

        menu.Items.Add(parent);
    }

    /// <summary>
    /// Does nothing when no preview is sounding. Resetting to -1 lets moves and release know the
    /// preview has ended.
    /// </summary>
    private void PreviewNoteOff()
    {
        if (_previewMidiNote < 0) return;
        MidiOutput?.NoteOff(TrackId, InstrumentId, _previewMidiNote);
        _previewMidiNote = -1;
    }

    /// <summary>
    /// The field is set even when MidiOutput is null, so the preview state still follows the
    /// pointer. The sound length follows DrawDuration, capped at 480 ticks.
    /// </summary>
    private void PreviewNoteOn(int midiNote)
    {
        _previewMidiNote = midiNote;
        var dur = Math.Min(DrawDuration, 480L);
        MidiOutput?.NoteOn(TrackId, InstrumentId, midiNote, 0.75f, Articulation.Sustain, dur);
    }

    /// <summary>
    /// Clears every override on the selected notes. RemoveStutterFromSelected below removes only
    /// those with the "stutter" source.
    /// </summary>
    private void RemoveEffectsFromSelected()
    {
        if (Pattern is null) return;
        foreach (var sn in Interaction.SelectedNotes)
        {
            var idx = Pattern.IndexOf(sn);
            if (idx >= 0) Pattern.EffectLayer.ClearOverrides(idx);
        }
        InvalidateVisual();
    }

    private void RemoveStutterFromSelected()
    {
        if (Pattern is null) return;
        foreach (var sn in Interaction.SelectedNotes)
        {
            var idx = Pattern.IndexOf(sn);
            if (idx >= 0) Pattern.EffectLayer.RemoveBySource(idx, "stutter");
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Each call resets an 800 ms hide timer. The continuation runs only if the delay finishes
    /// uncancelled.
    /// </summary>
    private void ShowAutoHideTooltip(string text)
    {
        ToolTip.SetTip(this, text);
        ToolTip.SetIsOpen(this, true);
        _tooltipCts?.Cancel();
        _tooltipCts = new CancellationTokenSource();
        var token = _tooltipCts.Token;
        Task.Delay(800, token).ContinueWith(_ =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The token is checked again on the UI thread, because a newer tooltip may cancel
                // it after the delay ends but before the posted action runs.
                if (!token.IsCancellationRequested)
                    ToolTip.SetIsOpen(this, false);
            });
        }, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    /// <summary>
    /// A fresh menu is built on every right click. Empty effect categories are skipped, and each
    /// effect offers "Default" (an empty preset name) plus its named presets. The effect actions
    /// apply to the selection, while To Chord and Select All use the clicked note.
    /// </summary>
    private void ShowNoteEffectMenu(Point pos, NoteEvent clickedNote)
    {
        if (Pattern is null) return;
        var menu = new ContextMenu();
        foreach (var cat in Enum.GetValues<EffectCategory>())
        {
            var ofCategory = EffectCatalog.GetByCategory(cat).ToList();
            if (ofCategory.Count == 0) continue;
            var parent = new MenuItem { Header = cat.ToString() };
            foreach (var desc in ofCategory)
            {
                var capturedDesc = desc;
                var parameterized = new MenuItem { Header = desc.Name };
                var slot = desc.Slot;

                var defaultPreset = new MenuItem { Header = "Default" };
                defaultPreset.Click += (_, _) => ApplyEffectToSelected(slot, "", capturedDesc);
                parameterized.Items.Add(defaultPreset);

                foreach (var preset in desc.PresetNames)
                {
                    var p = preset;
                    var presetItem = new MenuItem { Header = p };
                    presetItem.Click += (_, _) => ApplyEffectToSelected(slot, p, capturedDesc);
                    parameterized.Items.Add(presetItem);
                }
                parent.Items.Add(parameterized);
            }
            menu.Items.Add(parent);
        }

        if (Interaction.CanConvertToChord(Pattern, clickedNote))
        {
            menu.Items.Add(new Separator());
            BuildToChordMenu(menu, clickedNote);
        }

        menu.Items.Add(new Separator());
        BuildSliceMenu(menu);

        menu.Items.Add(new Separator());
        BuildStutterMenu(menu);

        menu.Items.Add(new Separator());
        var removeEffects = new MenuItem { Header = "Remove Note Effects" };
        removeEffects.Click += (_, _) => RemoveEffectsFromSelected();
        menu.Items.Add(removeEffects);

        // Only the first override's slot on the clicked note is offered for "Select All With".
        var clickedIdx = Pattern.IndexOf(clickedNote);
        var overrides = Pattern.EffectLayer.GetOverrides(clickedIdx);
        if (overrides.Count > 0)
        {
            var firstSlot = overrides[0].Slot;
            var selectAll = new MenuItem
            {
                Header = "Select All With " + EffectCatalog.Get(firstSlot).Name
            };
            selectAll.Click += (_, _) =>
            {
                Interaction.Selection.SelectByEffectSlot(Pattern, firstSlot);
                InvalidateVisual();
            };
            menu.Items.Add(selectAll);
        }

        menu.Open(this);
    }
}
