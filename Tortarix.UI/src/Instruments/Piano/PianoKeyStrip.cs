/*
 * Draws a vertical piano keyboard column whose rows come from a shared PianoRollViewport: row i
 * from the top is MIDI note LowestMidi + KeyCount - 1 - i, shifted up by ScrollY. Render paints in
 * layers: row fills with scale dimming and flashes, then black-key bodies with depth strips, then
 * out-of-range dimming, labels and a right-edge shadow. Pressing a key starts a preview note on
 * MidiOutput, dragging while held switches notes, and releasing stops it. Previews and
 * SetActiveNotes set a per-note brightness of 1.0, which a 16 ms timer fades and removes, stopping
 * itself once nothing is lit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Midi;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;
using Tortarix.UI.Instruments.Piano;

namespace Tortarix.UI.Instruments.Piano;

/// <summary>
/// Vertical piano keyboard strip.
/// Handles pointer-down/up for preview note on/off. Key positions derived from
/// the shared PianoRollViewport. Active notes pulse with an additive flash that
/// fades over time.
/// </summary>
public sealed class PianoKeyStrip : Control
{
    /// <summary>
    /// Fallback names indexed by pitch class 0–11, used for labels when CurrentKey is null or its
    /// Spell returns null.
    /// </summary>
    private static readonly string[] PitchNames =
    [
        "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B",
    ];

    // Standard piano black-key layout: C#=1, D#=3, F#=6, G#=8, A#=10
    private static readonly bool[] BlackKeyMap =
        [false, true, false, true, false, false, true, false, true, false, true, false];

    /// <summary>
    /// Black keys cover 60% of the strip, so 45.6 px of the 76 px width; Render also uses this
    /// ratio to scale the label font from the row height.
    /// </summary>
    private const double BlackKeyWidthRatio = 0.60;
    /// <summary>
    /// Each 16 ms tick subtracts 4.0 × 0.016 = 0.064, so a brightness of 1.0 lasts 15 ticks and is
    /// removed on the 16th, about a quarter of a second.
    /// </summary>
    private const double FadeRate = 4.0; // brightness units/sec

    // Cached brushes — invalidated on theme generation change.
    private static int _gen = -1;
    /// <summary>
    /// These brushes are static and shared by every strip, and they stay null until the first
    /// EnsureBrushes call; Render makes that call before it draws anything.
    /// </summary>
    private static IBrush PianoWhiteBrush = null!;
    private static IBrush PianoWhiteScaleBrush = null!;
    private static IBrush PianoBlackBrush = null!;
    private static IBrush PianoBlackScaleBrush = null!;
    private static IBrush PianoWhitePressedBrush = null!;
    private static IBrush PianoBlackPressedBrush = null!;
    private static IPen PianoKeyBorderPen = null!;
    private static IBrush PianoWhiteLabelBrush = null!;
    private static IBrush PianoBlackLabelBrush = null!;
    private static IBrush ScaleFocusDimBrush = null!;
    private static IBrush OutOfRangeDimBrush = null!;
    // Depth shading — top strip (lighter), front strip (darkest), right strip
    private static IBrush BlackKeyTopBrush = null!;
    private static IBrush BlackKeySideBrush = null!;
    private static IBrush BlackKeyFrontBrush = null!;
    // Separator highlight (white keys — top edge)
    private static IBrush PianoEdgeHighlightBrush = null!;
    // Edge shadow gradient (black keys — like knob shadow, right edge only)
    private static LinearGradientBrush PianoEdgeShadow = null!;
    /// <summary>
    /// The shadow paints to the right of the 76 px strip, outside the measured width, so Render
    /// widens its clip by this amount.
    /// </summary>
    private const double EdgeShadowWidth = 14.0;

    /// <summary>
    /// The timer runs only while _keyBrightness has entries: it is started on demand and stops
    /// itself once the dictionary is empty.
    /// </summary>
    private readonly DispatcherTimer _animTimer;
    /// <summary>
    /// Maps each MIDI note to its flash opacity in (0, 1]; a note with no entry is drawn unlit.
    /// </summary>
    private readonly Dictionary<int, double> _keyBrightness = new();

    // ── Note auditioning ──────────────────────────────────────────────────────
    private int _previewMidiNote = -1;

    /// <summary>
    /// Drives scale tinting, scale-focus dimming and label spelling; when it is null, no key counts
    /// as in scale and nothing is dimmed for scale.
    /// </summary>
    public MusicalKey? CurrentKey { get; set; }
    public IMidiOutput? MidiOutput { get; set; }
    public int TrackId { get; set; }
    public long DrawDuration { get; set; } = 480;

    // ── Viewport ─────────────────────────────────────────────────────────────
    public PianoRollViewport? Viewport { get; set; }
    /// <summary>
    /// When this is empty, PreviewNoteOn only logs and sends no NoteOn, but the key still lights up
    /// and NoteRequested still fires.
    /// </summary>
    public string InstrumentId { get; set; } = "";

    /// <summary>Current playable note range for the instrument. Keys outside this range are dimmed. Default (-1, -1) = no range.</summary>
    public (int Min, int Max) PlayableRange { get; set; } = (-1, -1);

    /// <summary>When true, keys outside the current scale are dimmed. Default true.</summary>
    public bool ScaleFocusMode { get; set; } = true;

    public PianoKeyStrip()
    {
        // Turned off so the edge shadow can draw past the control's 76 px measured width.
        ClipToBounds = false;

        // This only repaints; the brushes are rebuilt in Render's EnsureBrushes call, and only if
        // ThemeBrushCache.Generation has changed.
        UI.Core.Theme.KiwiPalette.ThemeChanged += () => InvalidateVisual();

        // The 16 ms interval has to match the fixed dt in OnAnimTick, because the fade is computed
        // per tick, not from elapsed time.
        _animTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        _animTimer.Tick += OnAnimTick;
    }

    // ── Events ────────────────────────────────────────────────────────────────

    public event Action<int>? NoteRequested;

    // ── Rendering ─────────────────────────────────────────────────────────────

    public override void Render(DrawingContext ctx)
    {
        // Runs before the viewport check, so the brushes are current even when there is nothing to
        // draw.
        EnsureBrushes();
        var vp = Viewport;
        if (vp is null)
        {
            return;
        }

        // Hard-coded to the same 76 px that MeasureOverride reports.
        var stripWidth = 76.0;
        var blackWidth = stripWidth * BlackKeyWidthRatio;
        // 45.6 + 2 = 47.6 px is the x position for white-key labels, which keeps them clear of the
        // black-key area.
        var blackStripWidth = blackWidth + 2;
        var stripHeight = Bounds.Height;
        // With RowHeight 20 the font is 12; with 10 it would be 6, clamped up to 9; with 40 it
        // would be 24, clamped down to 22.
        var fontSize = Math.Clamp(vp.RowHeight * BlackKeyWidthRatio, 9.0, 22.0);

        // The clip includes the shadow band, so the shadow can draw beyond Bounds while other
        // content stays inside it.
        using var _ = ctx.PushClip(new Rect(0, 0, stripWidth + EdgeShadowWidth, stripHeight));

        // ── White keys ────────────────────────────────────────────────────────
        for (var i = 0; i < vp.KeyCount; i++)
        {
            // For example, LowestMidi 21 with KeyCount 88 puts note 108 in row 0 and note 21 in
            // row 87, so higher notes sit at the top.
            var midi = vp.LowestMidi + vp.KeyCount - 1 - i;
            var y = i * vp.RowHeight - vp.ScrollY;
            // Skips rows lying entirely above or below the visible height; the same test is
            // repeated in every pass.
            if (y + vp.RowHeight < 0 || y > stripHeight)
            {
                continue;
            }

            var isBlack = BlackKeyMap[midi % 12];
            var inScale = CurrentKey?.Scale.Contains((PitchClass)(midi % 12)) == true;
            var isPreview = midi == _previewMidiNote;
            _keyBrightness.TryGetValue(midi, out var bright);

            // Background
            IBrush bg;
            // This pass fills every row, black or white. A black row gets the white brush unless
            // it is previewed, and the black body drawn later covers only its left 45.6 px.
            if (isPreview)
            {
                bg = isBlack ? PianoBlackPressedBrush : PianoWhitePressedBrush;
            }
            else if (!isBlack && inScale)
            {
                bg = PianoWhiteScaleBrush;
            }
            else
            {
                bg = PianoWhiteBrush;
            }

            ctx.FillRectangle(bg, new Rect(0, y, stripWidth, vp.RowHeight));

            // Out-of-scale dim — applied BEFORE the flash so NoteOn can brighten it
            if (ScaleFocusMode && CurrentKey is not null && !inScale && !isPreview)
            {
                ctx.FillRectangle(ScaleFocusDimBrush, new Rect(0, y, stripWidth, vp.RowHeight));
            }

            // Additive flash that fades over time
            if (bright > 0 && !isPreview)
            {
                var flashBrush = isBlack ? PianoBlackPressedBrush : PianoWhitePressedBrush;
                // The opacity equals the remaining brightness, so the flash fades as the timer
                // lowers the value.
                using var __ = ctx.PushOpacity(bright);
                ctx.FillRectangle(flashBrush, new Rect(0, y, stripWidth, vp.RowHeight));
            }

            // Separator line
            ctx.DrawLine(PianoKeyBorderPen, new Point(0, y + vp.RowHeight - 0.5), new Point(stripWidth, y + vp.RowHeight - 0.5));
        }

        // ── Black keys ────────────────────────────────────────────────────────
        var topDepth = Math.Max(2.0, vp.RowHeight * 0.12);
        // Depths scale with row height but have minimums; for example, RowHeight 20 gives top 2.4,
        // front 3.0 and side 1.6.
        var frontDepth = Math.Max(2.0, vp.RowHeight * 0.15);
        var sideDepth = Math.Max(1.0, vp.RowHeight * 0.08);

        for (var i = 0; i < vp.KeyCount; i++)
        {
            var midi = vp.LowestMidi + vp.KeyCount - 1 - i;
            if (!BlackKeyMap[midi % 12])
            {
                continue;
            }

            var y = i * vp.RowHeight - vp.ScrollY;
            if (y + vp.RowHeight < 0 || y > stripHeight)
            {
                continue;
            }

            var inScale = CurrentKey?.Scale.Contains((PitchClass)(midi % 12)) == true;
            var isPreview = midi == _previewMidiNote;
            _keyBrightness.TryGetValue(midi, out var bright);

            // 3D shading with inset
            var z = blackWidth - topDepth;
            // The body is inset by topDepth on the right and frontDepth at the bottom; with
            // RowHeight 20 it measures 43.2 × 17 px.
            var h = vp.RowHeight - frontDepth;

            // Background — inset rect over the black key area
            var bgRect = new Rect(0, y, z, h);
            // Preview takes priority over the scale tint, which takes priority over the plain
            // black fill.
            IBrush bg = isPreview ? PianoBlackPressedBrush : inScale ? PianoBlackScaleBrush : PianoBlackBrush;
            ctx.FillRectangle(bg, bgRect);

            // Depth strips — only when not pressed
            if (!isPreview)
            {
                // Three strips are drawn: a top strip sideDepth tall, a right strip topDepth wide
                // beside the body, and a front strip across the full black width below it. A
                // pressed key skips all three, leaving only the inset body so it looks pushed
                // down.
                ctx.FillRectangle(BlackKeyTopBrush, new Rect(0, y, z, sideDepth));
                ctx.FillRectangle(
                    BlackKeySideBrush,
                    new Rect(z, y + sideDepth, topDepth, h - sideDepth));
                ctx.FillRectangle(BlackKeyFrontBrush, new Rect(0, y + h, blackWidth, frontDepth));
            }

            // Out-of-scale dim — applied BEFORE the flash so NoteOn can brighten it
            if (ScaleFocusMode && CurrentKey is not null && !inScale && !isPreview)
            {
                // Unlike the body, this dim covers the full black width and row height, including
                // the depth strips.
                ctx.FillRectangle(ScaleFocusDimBrush, new Rect(0, y, blackWidth, vp.RowHeight));
            }

            // Additive flash that fades — overlays all layers above
            if (bright > 0 && !isPreview)
            {
                using var __ = ctx.PushOpacity(bright);
                ctx.FillRectangle(PianoBlackPressedBrush, new Rect(0, y, blackWidth, vp.RowHeight));
            }
        }
        // ── Out-of-range dimming ──────────────────────────────────────────────
        if (PlayableRange.Min >= 0)
        {
            // This pass runs only when PlayableRange.Min is 0 or more. It comes after both key
            // passes, so it darkens fills and flashes alike; labels are drawn later and stay
            // undimmed.
            for (var i = 0; i < vp.KeyCount; i++)
            {
                var midi = vp.LowestMidi + vp.KeyCount - 1 - i;
                // Both ends are inclusive: with range (21, 108), notes 21 and 108 stay undimmed.
                if (midi >= PlayableRange.Min && midi <= PlayableRange.Max)
                {
                    continue;
                }

                var y = i * vp.RowHeight - vp.ScrollY;
                if (y + vp.RowHeight < 0 || y > stripHeight)
                {
                    continue;
                }

                // Keep the key fill visible, dim slightly to indicate unavailability on this section
                ctx.FillRectangle(OutOfRangeDimBrush, new Rect(0, y, stripWidth, vp.RowHeight));
            }
        }

        // ── Labels ────────────────────────────────────────────────────────────
        for (var i = 0; i < vp.KeyCount; i++)
        {
            var midi = vp.LowestMidi + vp.KeyCount - 1 - i;
            var y = i * vp.RowHeight - vp.ScrollY;
            if (y + vp.RowHeight < 0 || y > stripHeight)
            {
                continue;
            }

            var isBlack = BlackKeyMap[midi % 12];
            var pitch = midi % 12;
            // Octave numbering puts middle C at 60 → C4, and MIDI 0 → C-1.
            var octave = (midi / 12) - 1;

            // Enharmonic spelling via MusicalKey.Spell
            string label;
            // Only C rows carry an octave number, which marks octave boundaries. Other rows show
            // the key's spelling, or the sharp name when no key is set.
            if (pitch == 0)
            {
                label = $"C{octave}";
            }
            else
            {
                label = CurrentKey?.Spell((PitchClass)pitch) ?? PitchNames[pitch];
            }

            var brush = isBlack ? PianoBlackLabelBrush : PianoWhiteLabelBrush;
            // Black-key labels sit at x = 2 inside the black body; white-key labels start past the
            // black area.
            var labelX = isBlack ? 2.0 : blackStripWidth;

            var txt = new FormattedText(
                label,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                UI.Core.Theme.KiwiStyle.MonoNormal,
                fontSize,
                brush);

            // Centers the text vertically in its row using the measured text height.
            ctx.DrawText(txt, new Point(labelX, y + ((vp.RowHeight - txt.Height) / 2)));
        }

        // Edge shadow
        ctx.FillRectangle(PianoEdgeHighlightBrush, new Rect(stripWidth - 1, 0, 1, stripHeight));

        // The gradient fades from alpha 100 to fully transparent across the 14 px band.
        ctx.FillRectangle(
            PianoEdgeShadow,
            new Rect(stripWidth, 0, EdgeShadowWidth, stripHeight));
    }

    // ── Brush cache ───────────────────────────────────────────────────────────

    private static void EnsureBrushes()
    {
        // Because the cache is static, the first strip to render after a generation change
        // rebuilds the brushes for all instances.
        if (_gen == UI.Core.Theme.ThemeBrushCache.Generation) return;
        _gen = UI.Core.Theme.ThemeBrushCache.Generation;

        PianoWhiteBrush = UI.Core.Theme.KiwiStyle.MakeBrush("#e2dfd6");
        PianoWhiteScaleBrush = UI.Core.Theme.KiwiStyle.MakeBrush("#d0ddb8");
        PianoBlackBrush = UI.Core.Theme.KiwiStyle.MakeBrush("#222018");
        PianoBlackScaleBrush = UI.Core.Theme.KiwiStyle.MakeBrush("#263218");
        PianoWhitePressedBrush = UI.Core.Theme.KiwiStyle.MakeBrush(UI.Core.Theme.KiwiPalette.Lime);
        PianoBlackPressedBrush = UI.Core.Theme.KiwiStyle.MakeBrush(UI.Core.Theme.KiwiPalette.Good, 180);
        PianoKeyBorderPen = UI.Core.Theme.KiwiStyle.MakePen("#3a382e", 0.5);
        PianoWhiteLabelBrush = UI.Core.Theme.KiwiStyle.MakeBrush("#3a3830");
        PianoBlackLabelBrush = UI.Core.Theme.KiwiStyle.MakeBrush("#b8b4a8");
        // Both dims are translucent black overlays, so keys stay visible underneath; the scale dim
        // is the heavier of the two.
        ScaleFocusDimBrush = new SolidColorBrush(Colors.Black, 0.55);
        OutOfRangeDimBrush = new SolidColorBrush(Colors.Black, 0.35);
        BlackKeyTopBrush = UI.Core.Theme.KiwiStyle.MakeBrush("#3a3630");
        BlackKeySideBrush = UI.Core.Theme.KiwiStyle.MakeBrush("#2e2a22");
        BlackKeyFrontBrush = UI.Core.Theme.KiwiStyle.MakeBrush("#0e0c08");
        PianoEdgeHighlightBrush = UI.Core.Theme.KiwiStyle.MakeBrush("#d8d4c8");
        // Relative points make the gradient run left to right across whatever rectangle it fills.
        PianoEdgeShadow = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        };
        PianoEdgeShadow.GradientStops.Add(new GradientStop(Color.FromArgb(100, 0, 0, 0), 0));
        PianoEdgeShadow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1));
    }

    // ── Animation timer ──────────────────────────────────────────────────────

    private void OnAnimTick(object? sender, EventArgs e)
    {
        // dt is fixed rather than measured, so late ticks make the fade last longer in real time.
        const double dt = 16.0 / 1000.0; // seconds per tick
        var anyActive = false;

        // Iterates over a snapshot of the keys, because the loop removes and updates entries while
        // it runs.
        foreach (var key in _keyBrightness.Keys.ToArray())
        {
            var val = _keyBrightness[key] - (FadeRate * dt);
            if (val <= 0)
            {
                _keyBrightness.Remove(key);
            }
            else
            {
                _keyBrightness[key] = val;
                anyActive = true;
            }
        }

        // The timer stops on the tick that empties the dictionary, and the repaint below still
        // shows that final faded state.
        if (!anyActive)
        {
            _animTimer.Stop();
        }

        InvalidateVisual();
    }

    /// <summary>
    /// Sets the keys that should pulse.
    /// </summary>
    public void SetActiveNotes(HashSet<int> midiNotes)
    {
        // Resets each listed note to full brightness. Notes not in the set are left alone and keep
        // fading, and an empty set starts nothing new.
        foreach (var midi in midiNotes)
        {
            _keyBrightness[midi] = 1.0;
        }
        // Starts the timer only when it is not already running, so repeated calls do not restart
        // it.
        if (_keyBrightness.Count > 0 && !_animTimer.IsEnabled)
        {
            _animTimer.Start();
        }
        InvalidateVisual();
    }

    // ── Measure ───────────────────────────────────────────────────────────────

    protected override Size MeasureOverride(Size availableSize)
        => new(76, availableSize.Height);

    // ── Pointer input ─────────────────────────────────────────────────────────

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Moves matter only while a preview note is held, which happens only after an in-range
        // press.
        if (_previewMidiNote < 0 || Viewport is not { } vp)
        {
            return;
        }

        var y = e.GetPosition(this).Y;
        var midi = vp.YToMidi(y);
        // Moving to a different in-range note stops the old preview and starts the new one, so
        // dragging plays each key in turn; moving off the range keeps the current note.
        if (midi >= vp.LowestMidi && midi < vp.LowestMidi + vp.KeyCount && midi != _previewMidiNote)
        {
            PreviewNoteOff();
            PreviewNoteOn(midi);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pt = e.GetCurrentPoint(this);
        // Right presses return without being marked handled, so other handlers still receive them.
        if (pt.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
        {
            return;
        }

        if (Viewport is not { } vp)
        {
            return;
        }

        var y = e.GetPosition(this).Y;
        var midi = vp.YToMidi(y);
        // Presses outside the key range are consumed silently, with no note and no capture.
        if (midi < vp.LowestMidi || midi >= vp.LowestMidi + vp.KeyCount)
        {
            e.Handled = true;
            return;
        }

        PreviewNoteOn(midi);
        // Capturing the pointer makes the release arrive here even if it happens outside the
        // strip, which lets PreviewNoteOff run.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Runs on every release; if no preview note is active, PreviewNoteOff only logs and
        // returns.
        PreviewNoteOff();
        InvalidateVisual();
        e.Pointer.Capture(null);
    }

    private void PreviewNoteOff()
    {
        if (_previewMidiNote < 0)
        {
            Tortarix.Core.Logger.Debug($"[PianoKeyStrip] NoteOff skipped — no active preview note (trackId={TrackId}, instrumentId='{InstrumentId}')");
            return;
        }
        Tortarix.Core.Logger.Debug($"[PianoKeyStrip] NoteOff midi={_previewMidiNote} trackId={TrackId} instrumentId='{InstrumentId}' midiOutput={MidiOutput?.GetType().Name ?? "null"}");
        // Unlike PreviewNoteOn, this sends NoteOff whenever MidiOutput is set, regardless of
        // InstrumentId.
        MidiOutput?.NoteOff(TrackId, InstrumentId, _previewMidiNote);
        // -1 is the "no preview" marker that OnPointerMoved and this method check.
        _previewMidiNote = -1;
        InvalidateVisual();
    }

    private void PreviewNoteOn(int midiNote)
    {
        // The preview state and flash are set before the output checks, so the key reacts visually
        // even when no MIDI note can be sent.
        _previewMidiNote = midiNote;
        _keyBrightness[midiNote] = 1.0;
        if (!_animTimer.IsEnabled)
        {
            _animTimer.Start();
        }

        if (MidiOutput is null)
        {
            Tortarix.Core.Logger.Warn($"[PianoKeyStrip] PreviewNoteOn({midiNote}) — MidiOutput is null");
        }
        else if (string.IsNullOrEmpty(InstrumentId))
        {
            Tortarix.Core.Logger.Warn($"[PianoKeyStrip] PreviewNoteOn({midiNote}) — InstrumentId is empty (trackId={TrackId})");
        }
        else
        {
            Tortarix.Core.Logger.Debug($"[PianoKeyStrip] NoteOn midi={midiNote} trackId={TrackId} instrumentId='{InstrumentId}' midiOutput={MidiOutput.GetType().Name}");
            // Uses a fixed velocity 0.75 with Legato articulation; the note is ended by the
            // NoteOff in PreviewNoteOff.
            MidiOutput.NoteOn(TrackId, InstrumentId, midiNote, velocity: 0.75f, Articulation.Legato, durationTicks: 0L);
        }

        // Fires for every preview start, including drag switches and cases where no MIDI note was
        // sent.
        NoteRequested?.Invoke(midiNote);
        InvalidateVisual();
    }
}
