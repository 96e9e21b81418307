using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Drums;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>
///   A whole song section for the drum roll: one row per voice, with the
///   section's bars side by side and each bar's layers shown as chips
///   above it.
/// </summary>
internal sealed class DrumSectionPreview : KiwiControl<DrumSectionPreviewViewModel>
{
    // A thin gap inside each cell so the grid reads without a border per cell.
    const double CellPad = 0.5;

    // ===== Theme resolvables ===== (re-resolve every theme switch)
    static IBrush? _grooveCellOn, _fillCellOn, _accentCellOn;
    static IBrush? _cellOff, _activeBarBrush, _labelBrush, _statusBrush, _chipTextOnBrush;
    static IPen? _playheadPen, _seekPen, _barSepPen;

    internal DrumSectionPreview() : base(new DrumSectionPreviewViewModel())
    {
        Focusable = false;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>A click on a section badge.</summary>
    internal Action<DrumPreviewBarClick>? BarClicked;

    /// <summary>Play the section from this section tick (a double-click).</summary>
    internal Action<long>? PlayFromTick;

    /// <summary>A step of the shown layer was clicked to edit.</summary>
    internal Action<DrumPreviewEdit>? StepEditRequested;

    /// <summary>True while a left-button scrub is live.</summary>
    bool _isScrubbing;

    // ===== Drawing =====

    protected override void Draw(DrawingContext dc)
    {
        var pat = VM.Pattern;
        if (pat is null) return;

        var m = Metrics();

        DrawStatusRow(dc, pat, m);

        // The clip keeps bars scrolled to the left from painting over the voice glyph column. The
        // gutter is drawn after the clip is popped so it stays on top.
        using (dc.PushClip(new Rect(m.IconGutter, 0,
            Math.Max(0, Bounds.Width - m.IconGutter), Bounds.Height)))
        {
            for (int bar = 0; bar < m.TotalBars; bar++)
                DrawBar(dc, pat, m, bar);
            DrawPlayhead(dc, m);
            DrawSeekCursor(dc, m);
        }

        DrawIconGutter(dc, pat, m);
    }

    protected override Size MeasureOverride(Size available)
    {
        // Under an unbounded width, for example inside a horizontal scroller, a fixed 640 px
        // stands in so the height can still be computed.
        double width = double.IsInfinity(available.Width) ? 640 : available.Width;
        return new Size(width, Metrics(width).TotalHeight);
    }

    // ===== Input =====

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_isScrubbing || VM.Pattern is null) return;
        long tick = Metrics().XToTick(e.GetPosition(this).X);
        // A negative tick means the pointer is outside the bar grid, for example over the icon
        // gutter, so the seek keeps its last value.
        if (tick < 0) return;
        VM.SeekTick = tick;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        var pat = VM.Pattern;
        if (pat is null) return;

        var pos = e.GetPosition(this);
        var m = Metrics();

        if (pos.Y < m.LanesTop)
        {
            // Section badge row: a chip selects a layer; elsewhere the row
            // seeks and starts a scrub.
            if (HandleChipClick(pat, m, pos))
                return;

            long tick = m.XToTick(pos.X);
            if (tick < 0) return;
            VM.SeekTick = tick;
            _isScrubbing = true;
            // Capture keeps move events coming while the pointer leaves the control, so the scrub
            // follows the drag. Release clears both the flag and the capture.
            e.Pointer.Capture(this);

            int bar = m.BarAt(pos.X);
            if (bar >= 0)
                RaiseBarClicked(pat, m, bar);

            // A double-click plays from there.
            if (e.ClickCount == 2)
                PlayFromTick?.Invoke(tick);

            e.Handled = true;
            return;
        }

        var hit = m.HitTest(pos.X, pos.Y);
        if (!hit.IsCell) return;

        // Only a cell the shown layer actually plays in, at an editable zoom, becomes a step edit.
        // Every other cell only seeks and selects the bar, so a click cannot write into a layer
        // that does not play there.
        if (!m.IsEditable || !DrumSectionLayers.PlaysInBar(
                pat, VM.ActiveLayer, hit.Bar, m.TotalBars))
        {
            // Not a step of the shown layer here: cursor + select the layer's
            // bar; a double-click then starts playback there.
            long tick = m.XToTick(pos.X);
            if (tick >= 0)
                VM.SeekTick = tick;
            RaiseBarClicked(pat, m, hit.Bar);
            if (e.ClickCount == 2 && tick >= 0)
                PlayFromTick?.Invoke(tick);
            e.Handled = true;
            return;
        }

        // The right button is passed on with the edit; its meaning is left to the
        // StepEditRequested handler.
        bool right = e.GetCurrentPoint(this).Properties.IsRightButtonPressed;
        StepEditRequested?.Invoke(new DrumPreviewEdit(hit.Voice, hit.Step, right));
        VM.ActiveBarIndex = hit.Bar;
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_isScrubbing) return;
        _isScrubbing = false;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (VM.Pattern is null) return;

        var m = Metrics();
        var pos = e.GetPosition(this);

        // Ctrl+wheel scrolls across at the current zoom.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Each wheel notch moves half a bar at the current zoom, and the result is clamped so
            // the view cannot scroll past the grid.
            VM.ScrollX = m.ClampScroll(m.ScrollX - e.Delta.Y * m.BarWidth / 2);
            e.Handled = true;
            return;
        }

        // One zoom step per wheel notch whatever the delta size, held between 1× and 3×. At a
        // limit the event is still marked handled so the wheel does not scroll a parent.
        int zoom = Math.Clamp(m.Zoom + Math.Sign(e.Delta.Y), 1, 3);
        if (zoom == m.Zoom) { e.Handled = true; return; }

        // Zoom toward the cursor: keep the tick under it pinned.
        long anchor = m.XToTick(pos.X);
        VM.Zoom = zoom;
        var after = Metrics();
        // The anchor is read with the old zoom and scroll, then the scroll is moved by how far
        // that tick drifted on screen under the new zoom, so it stays under the pointer. A
        // negative anchor, meaning the pointer is off the grid, leaves the scroll alone.
        if (anchor >= 0)
            VM.ScrollX = after.ClampScroll(after.ScrollX + (after.TickToX(anchor) - pos.X));
        // Zoom changes the row height, so the control needs a new measure as well as a repaint.
        InvalidateMeasure();      // zoom changes the height
        e.Handled = true;
    }

    // ===== Theme =====

    protected override void OnThemeChanged()
    {
        // The brushes are static and shared by every instance. They are rebuilt here, and Draw
        // assumes this has run before the first paint.
        _grooveCellOn = KiwiStyle.MakeBrush(KiwiPalette.Accent);
        _fillCellOn = KiwiStyle.MakeBrush(KiwiPalette.Neutral);
        _accentCellOn = KiwiStyle.MakeBrush("#5b9bd5");
        _cellOff = KiwiStyle.MakeBrush(KiwiPalette.Input);
        _activeBarBrush = KiwiStyle.MakeBrush(KiwiPalette.Accent, 40);
        _labelBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        _statusBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary);
        _chipTextOnBrush = KiwiStyle.MakeBrush(KiwiPalette.Bg);
        _playheadPen = KiwiStyle.MakePen(KiwiPalette.Poor, 2);
        _seekPen = KiwiStyle.MakePen(KiwiPalette.Active.TextPrimary, 1.5);
        _barSepPen = KiwiStyle.MakePen(KiwiPalette.Border, 1);
    }

    protected override void OnViewModelChanged(string? propertyName)
    {
        if (propertyName is nameof(DrumSectionPreviewViewModel.PlayheadTick)
            or nameof(DrumSectionPreviewViewModel.ActiveBarIndex)
            or nameof(DrumSectionPreviewViewModel.ActiveLayer)
            or nameof(DrumSectionPreviewViewModel.ScrollX)
            or nameof(DrumSectionPreviewViewModel.SeekTick))
        {
            // Only these properties are paint-only; layout stays the same, so a repaint is enough.
            // Anything else, such as zoom, pattern or bar count, can change the height and falls
            // through to a new measure.
            InvalidateVisual();   // the playhead moves; the layout hasn't
            return;
        }
        InvalidateMeasure();      // zoom / bar count change the height
        InvalidateVisual();
    }

    // ===== Layout =====

    DrumPreviewMetrics Metrics(double? width = null)
    {
        var pat = VM.Pattern;
        return new DrumPreviewMetrics(
            width ?? Bounds.Width,
            VM.TotalBars,
            pat?.StepCount ?? 16,
            pat?.Voices.Length ?? 0,
            pat?.GridTicks ?? SequencerClock.TicksPerBar,
            VM.Zoom,
            VM.ScrollX);
    }

    /// <summary>Rect of a chip badge: the layer chips share the strip after
    /// the bar number.</summary>
    static Rect ChipRect(DrumPreviewMetrics m, int bar, int index, int count)
    {
        double left = m.BarLeft(bar);
        // The first 14 px of a bar are kept for its number; the chips split the rest evenly.
        // Max(1, count) avoids dividing by zero when a bar has no layers.
        double plateWidth = (m.BarWidth - 14) / Math.Max(1, count);
        return new Rect(left + 14 + index * plateWidth,
            17, Math.Max(0, plateWidth - 2), 14);
    }

    // ===== Drawing =====

    IBrush LayerBrush(DrumLayer layer) => layer.Kind switch
    {
        DrumLayerKind.Fill => _fillCellOn!,
        DrumLayerKind.Accent => _accentCellOn!,
        _ => _grooveCellOn!
    };

    /// <summary>The status row above the badges: what you're editing, and the hint.</summary>
    void DrawStatusRow(DrawingContext dc, DrumPattern pat, DrumPreviewMetrics m)
    {
        var status = Text($"Editing: {DrumSectionLayers.Describe(pat, VM.ActiveLayer, m.TotalBars)}",
            11, _statusBrush!, bold: true);
        dc.DrawText(status, new Point(0,
            (16 - status.Height) / 2));

        string hint = m.IsEditable ? "click a cell to edit" : "zoom in to edit";
        var zoom = Text($"{hint}  ·  {m.Zoom}×", 11, _labelBrush!);
        dc.DrawText(zoom, new Point(
            Math.Max(status.Width + 12, Bounds.Width - zoom.Width),
            (16 - zoom.Height) / 2));
    }

    void DrawBar(DrawingContext dc, DrumPattern pat, DrumPreviewMetrics m, int bar)
    {
        double left = m.BarLeft(bar);
        // Bars entirely outside the visible span are skipped, which keeps the cost of drawing a
        // long section bounded.
        if (left + m.BarWidth < m.IconGutter || left > Bounds.Width) return;

        // The bar's layer chips. Click selects the chip's layer.
        var layers = DrumSectionLayers.LayersInBar(pat, bar, m.TotalBars);
        bool shown = layers.Contains(VM.ActiveLayer);

        var number = Text((bar + 1).ToString(), 11, _labelBrush!);
        dc.DrawText(number, new Point(left + 2, 17));
        for (int i = 0; i < layers.Count; i++)
        {
            var r = ChipRect(m, bar, i, layers.Count);
            // Chips narrower than 6 px are skipped. A name is drawn only if it fits in the chip.
            if (r.Width < 6) continue;
            bool active = layers[i] == VM.ActiveLayer;
            var accent = LayerBrush(layers[i]);
            if (active)
                dc.FillRectangle(accent, r, 3);
            else
                dc.DrawRectangle(null, new Pen(accent, 1), r, 3, 3);
            var name = Text(DrumSectionLayers.NameOf(pat, layers[i]), 11,
                active ? _chipTextOnBrush! : _labelBrush!);
            if (name.Width <= r.Width - 2)
                dc.DrawText(name, new Point(
                    r.X + (r.Width - name.Width) / 2,
                    r.Y + (r.Height - name.Height) / 2));
        }

        // The first bar has no separator. The line sits 1.5 px left of the bar so it falls in the
        // gap between cells rather than on one.
        if (bar > 0)
            dc.DrawLine(_barSepPen!, new Point(left - 1.5, m.LanesTop),
                new Point(left - 1.5, m.LanesTop + m.VoiceCount * m.RowHeight));

        if (shown)
        {
            DrawBarCells(dc, pat, m, bar, layers);
        }
        else
        {
            // A bar the shown layer does not play in is still drawn, faded to 30%, so the rest of
            // the section stays readable.
            using (dc.PushOpacity(0.3))
                DrawBarCells(dc, pat, m, bar, layers);
        }

        // The bar under the editor's cursor gets the accent wash, laid over its cells so the
        // opaque cells do not hide it; a ghosted bar (the shown layer has no steps in it) is
        // drawn at low opacity above.
        if (bar == VM.ActiveBarIndex)
            dc.FillRectangle(_activeBarBrush!,
                new Rect(left, m.LanesTop, m.BarWidth, m.VoiceCount * m.RowHeight));
    }

    /// <summary>A bar's cells: the topmost layer with a hit at a cell wins
    /// its color.</summary>
    void DrawBarCells(DrawingContext dc, DrumPattern pat, DrumPreviewMetrics m,
        int bar, List<DrumLayer> layers)
    {
        for (int voice = 0; voice < m.VoiceCount; voice++)
        {
            double y = m.LanesTop + voice * m.RowHeight;
            for (int step = 0; step < m.StepCount; step++)
            {
                double x = m.BarLeft(bar) + step * m.StepWidth;
                var cell = new Rect(x + CellPad, y + CellPad,
                    Math.Max(0.5, m.StepWidth - CellPad * 2),
                    Math.Max(0.5, m.RowHeight - CellPad * 2));

                IBrush? on = null;
                // The walk runs from the last layer down, so a later layer in the list wins a cell
                // over earlier ones. Sources that are shorter in voices or steps than the pattern
                // simply leave those cells empty.
                for (int i = layers.Count - 1; i >= 0; i--)
                {
                    var src = DrumSectionLayers.SourceFor(pat, layers[i]);
                    if (src is null || voice >= src.Voices.Length
                        || step >= src.StepCount || !src.Steps[voice, step])
                        continue;
                    on = LayerBrush(layers[i]);
                    break;
                }
                dc.DrawRectangle(on ?? _cellOff!, null, cell, 1, 1);
            }
        }
    }

    /// <summary>The voice column: each voice's role glyph, centered in its
    /// row height.</summary>
    void DrawIconGutter(DrawingContext dc, DrumPattern pat, DrumPreviewMetrics m)
    {
        if (m.IconGutter <= 0) return;
        for (int v = 0; v < m.VoiceCount; v++)
        {
            var glyph = Text(DrumRoleIcons.For(pat.Voices[v].Role), 11, _labelBrush!);
            dc.DrawText(glyph, new Point(2, m.LanesTop + v * m.RowHeight
                + (m.RowHeight - glyph.Height) / 2));
        }
    }

    void DrawPlayhead(DrawingContext dc, DrumPreviewMetrics m)
    {
        if (VM.PlayheadTick < 0 || m.TotalTicks <= 0) return;
        // The playhead wraps with modulo, so a tick past the section's end lands back inside it,
        // as when a section loops.
        double x = m.TickToX(VM.PlayheadTick % m.TotalTicks);
        dc.DrawLine(_playheadPen!, new Point(x, m.LanesTop),
            new Point(x, m.LanesTop + m.VoiceCount * m.RowHeight));
    }

    /// <summary>Where the cursor sits in the bar grid — from the last seek.
    /// It shows while stopped and hands off to the playhead the moment
    /// playback runs.</summary>
    void DrawSeekCursor(DrawingContext dc, DrumPreviewMetrics m)
    {
        // The seek cursor shows only while stopped, that is while the playhead tick is negative.
        // It is clamped onto the last tick so a seek past the end still draws inside the grid.
        if (VM.SeekTick < 0 || VM.PlayheadTick >= 0 || m.TotalTicks <= 0) return;
        double x = m.TickToX(Math.Clamp(VM.SeekTick, 0, m.TotalTicks - 1));
        dc.DrawLine(_seekPen!, new Point(x, m.LanesTop),
            new Point(x, m.LanesTop + m.VoiceCount * m.RowHeight));
        // A small tick at the top marks the grab point.
        var grab = new Avalonia.Media.StreamGeometry();
        using (var gc = grab.Open())
        {
            gc.BeginFigure(new Point(x - 4, m.LanesTop), true);
            gc.LineTo(new Point(x + 4, m.LanesTop), true);
            gc.LineTo(new Point(x, m.LanesTop + 5), true);
            gc.EndFigure(true);
        }
        dc.DrawGeometry(_seekPen!.Brush, null, grab);
    }

    /// <summary>A click in the badge row: a layer chip selects its layer and
    /// the bar. True when a chip took the click.</summary>
    bool HandleChipClick(DrumPattern pat, DrumPreviewMetrics m, Point pos)
    {
        // The top 16 px hold the status row, which has no chips, so a click there falls through to
        // seek and scrub.
        if (pos.Y < 16) return false;
        int bar = m.BarAt(pos.X);
        if (bar < 0) return false;
        var layers = DrumSectionLayers.LayersInBar(pat, bar, m.TotalBars);
        for (int i = 0; i < layers.Count; i++)
        {
            if (ChipRect(m, bar, i, layers.Count).Contains(pos))
            {
                BarClicked?.Invoke(new DrumPreviewBarClick(bar, layers[i]));
                VM.ActiveBarIndex = bar;
                return true;
            }
        }
        return false;
    }

    /// <summary>A badge tap selects the shown layer when that layer is in the
    /// bar, else the bar's own first layer.</summary>
    void RaiseBarClicked(DrumPattern pat, DrumPreviewMetrics m, int bar)
    {
        var layers = DrumSectionLayers.LayersInBar(pat, bar, m.TotalBars);
        // The shown layer is kept when this bar has it, otherwise the bar's first layer is used.
        // This assumes LayersInBar never returns an empty list, because layers[0] would throw.
        var target = layers.Contains(VM.ActiveLayer) ? VM.ActiveLayer : layers[0];
        VM.ActiveBarIndex = bar;
        BarClicked?.Invoke(new DrumPreviewBarClick(bar, target));
    }
}
