using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Guitar;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using System;
using Tortarix.Theory.Harmonies;

namespace Tortarix.UI.Instruments.Guitar;

/// <summary>
/// Single-section bar-grid timeline: harmony, chord and strumming lanes across
/// the section, a measure ruler, a playback cursor and a playhead.
/// </summary>
internal sealed class GuitarSectionTimeline : KiwiControl<GuitarSectionTimelineViewModel>
{
    // Hover target — the bar the pointer is over, -1 when off the grid.
    private int _hoverBar = -1;

    private Avalonia.Media.IBrush? _bgBrush;
    private Avalonia.Media.IBrush? _emptyBrush;
    private Avalonia.Media.IBrush? _harmonyBrush;
    private Avalonia.Media.IBrush? _chordBrush;
    private Avalonia.Media.IBrush? _chordHoverBrush;
    private Avalonia.Media.IBrush? _chordPlayingBrush;
    private Avalonia.Media.IBrush? _strumOwnBrush;
    private Avalonia.Media.IBrush? _fillMarkBrush;
    private Avalonia.Media.IBrush? _textBrush;
    private Avalonia.Media.IBrush? _subTextBrush;
    private Avalonia.Media.IBrush? _rulerBrush;
    private Avalonia.Media.IBrush? _onAccentBrush;
    private Avalonia.Media.IPen? _borderPen;
    private Avalonia.Media.IPen? _selectedPen;
    private Avalonia.Media.IPen? _playheadPen;
    private Avalonia.Media.IPen? _cursorPen;

    private const double CellPad = 1;
    private const double TextPad = 4;

    /// <summary>Invoked with the chord tick and its anchor point (canvas space) when a
    /// chord is clicked, so the workbench opens the chord-variation picker there.</summary>
    internal event Action<long, Point>? ChordEditRequested;

    /// <summary>Invoked with the chord tick when right-clicked, to remove it.</summary>
    internal event Action<long>? ChordRemoveRequested;

    /// <summary>Invoked with the bar index when its strum cell is clicked.</summary>
    internal event Action<int>? StrumPickerRequested;

    /// <summary>Invoked with the bar index when its strum cell is right-clicked, to clear it.</summary>
    internal event Action<int>? StrumResetRequested;

    /// <summary>Invoked with the bar index when its strum or chord cell is double-clicked, to step its playback.</summary>
    internal event Action<int>? StrumStepsRequested;

    /// <summary>Invoked with a tick when the ruler or harmony lane is clicked, or any lane
    /// while the grid isn't editable, so the playhead seeks there.</summary>
    internal event Action<long>? SeekRequested;

    internal GuitarSectionTimeline() : base(new GuitarSectionTimelineViewModel())
    {
        Focusable = true;
        Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
    }

    /// <summary>
    /// Built fresh on every access from the current bounds, bar count, zoom and scroll, so it
    /// always reflects the latest state. Callers take one snapshot per handler.
    /// </summary>
    private GuitarBarMetrics Metrics => new(Bounds.Width, VM.TotalBars, VM.Zoom, VM.ScrollX);

    protected override void Draw(DrawingContext dc)
    {
        var bounds = new Rect(Bounds.Size);
        // The border is drawn last in every path, so it sits on top of everything painted inside.
        dc.FillRectangle(_bgBrush!, bounds, 8);

        // A zero or negative length draws only the placeholder and returns before any metrics are
        // built.
        if (VM.SectionLengthTicks <= 0)
        {
            var no = Text("No section", 13, _subTextBrush!);
            dc.DrawText(no, new Point(8, (bounds.Height - no.Height) / 2));
            dc.DrawRectangle(null, _borderPen, bounds, 8, 8);
            return;
        }

        // One metrics snapshot per frame keeps the recompute off the hot path.
        var m = Metrics;
        // Paint order matters because later lanes draw over earlier ones. The playhead comes last
        // so it stays visible above the playback cursor.
        DrawRuler(dc, m);
        DrawHarmony(dc, m);
        DrawChords(dc, m);
        DrawStrumming(dc, m);
        DrawPlaybackCursor(dc, m);
        DrawPlayhead(dc, m);
        dc.DrawRectangle(null, _borderPen, bounds, 8, 8);
    }

    protected override Size MeasureOverride(Size available)
    {
        // Under an unbounded parent such as a horizontal stack, 640 is used as the width. Scroll
        // is passed as 0 because measuring only needs the height.
        var width = double.IsInfinity(available.Width) ? 640 : available.Width;
        return new(width, new GuitarBarMetrics(width, VM.TotalBars, VM.Zoom, 0).TotalHeight);
    }

    protected override void OnThemeChanged()
    {
        _bgBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.SurfaceRaised);
        _emptyBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Input);
        _harmonyBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Border, 90);
        _chordBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 180);
        _chordHoverBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 220);
        _chordPlayingBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        _strumOwnBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.AccentDim, 150);
        _fillMarkBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Neutral);
        _textBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary);
        _subTextBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        _rulerBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        _onAccentBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Bg);
        _borderPen = KiwiStyle.MakePen(KiwiPalette.Active.Border);
        _cursorPen = KiwiStyle.MakePen(KiwiPalette.Active.TextSecondary);
        _playheadPen = KiwiStyle.MakePen(KiwiPalette.Poor, 2);
        _selectedPen = KiwiStyle.MakePen(KiwiPalette.Active.TextPrimary, 2);
    }

    protected override void OnViewModelChanged(string? propertyName)
    {
        // Only length and zoom can change the desired size. Every other property change just
        // repaints.
        if (propertyName is nameof(VM.SectionLengthTicks) or nameof(VM.Zoom))
            InvalidateMeasure();
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _hoverBar = -1;
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var bar = Metrics.BarAt(e.GetPosition(this).X);
        // Repaint only when the pointer crosses into a different bar.
        if (bar == _hoverBar) return;   // hover highlight is bar-granular.
        _hoverBar = bar;
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        var m = Metrics;
        var hit = m.HitTest(p.X, p.Y);
        if (hit.Lane == GuitarTimelineLane.None) return;
        e.Handled = true;
        // While the grid isn't editable, a click on any lane seeks. The ruler seeks in both modes.
        if (!m.IsEditable || hit.Lane == GuitarTimelineLane.Ruler)
        {
            SeekRequested?.Invoke(hit.Tick);
            return;
        }
        switch (hit.Lane)
        {
            // Clicking the harmony lane only seeks.
            case GuitarTimelineLane.Harmony:
                SeekRequested?.Invoke(hit.Tick);
                break;
            case GuitarTimelineLane.Chords:
                // Right-click removes the chord under the tick.
                if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
                {
                    ChordRemoveRequested?.Invoke(hit.Tick);
                    break;
                }
                // Double-click steps the bar's playback.
                if (e.ClickCount >= 2)
                {
                    StrumStepsRequested?.Invoke(hit.Bar);
                    break;
                }
                // Selection is set before the event fires, so handlers already see the new
                // selected tick.
                VM.SelectedTick = hit.Tick;
                ChordEditRequested?.Invoke(hit.Tick, p);  // open the variation picker there
                break;
            case GuitarTimelineLane.Strumming:
                if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
                {
                    StrumResetRequested?.Invoke(hit.Bar);
                    break;
                }
                if (e.ClickCount >= 2)   // double-click steps playback across the chord
                {
                    StrumStepsRequested?.Invoke(hit.Bar);
                    break;
                }
                StrumPickerRequested?.Invoke(hit.Bar);  // single click opens the picker
                break;
        }
    }

    // Ctrl + wheel zooms; a plain wheel scrolls the grid when it outgrows the pane.
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var m = Metrics;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Each wheel notch changes zoom by exactly one step, whatever the delta's size. Scroll
            // is then re-clamped against metrics built with the new zoom, because m still holds
            // the old one.
            VM.Zoom += e.Delta.Y > 0 ? 1 : -1;
            VM.ScrollX = new GuitarBarMetrics(Bounds.Width, VM.TotalBars, VM.Zoom, 0)
                .ClampScroll(VM.ScrollX);
            e.Handled = true;
            return;
        }
        // When the grid fits, the event stays unhandled so an enclosing scroller can use the
        // wheel.
        if (m.FitsViewport) return;
        // One wheel unit scrolls one bar width. A positive delta (wheel up) scrolls toward the
        // start.
        VM.ScrollX = m.ClampScroll(VM.ScrollX - e.Delta.Y * m.BarWidth);
        e.Handled = true;
    }

    private void DrawRuler(DrawingContext dc, GuitarBarMetrics m)
    {
        var showNumbers = m.BarWidth >= 44;   // only every fourth bar when zoomed out far
        for (int bar = 0; bar < m.TotalBars; bar++)
        {
            var left = m.BarLeft(bar);
            // Bars run left to right, so once one starts past the right edge, none of the rest are
            // visible.
            if (left > Bounds.Width) break;
            if (left + m.BarWidth < 0) continue;
            // When zoomed out, numbers are shown only for every fourth bar plus the last bar. With
            // 10 bars that gives 1, 5, 9 and 10.
            if (!showNumbers && bar % 4 != 0 && bar != m.TotalBars - 1) continue;
            var label = Text((bar + 1).ToString(), 11, _rulerBrush!);
            // Drawn without clipping: skip numbers too wide for their cell
            // instead of letting them spill over.
            if (label.Width + TextPad / 2 > m.BarWidth) continue;
            dc.DrawText(label, new Point(left + (m.BarWidth - label.Width) / 2,
                (14 - label.Height) / 2));
        }

        // A negative FillBar means there is no fill bar. Values at or beyond TotalBars are
        // ignored.
        if (VM.FillBar >= 0 && VM.FillBar < m.TotalBars)   // a thin neutral mark under the fill bar
        {
            var left = m.BarLeft(VM.FillBar);
            dc.FillRectangle(_fillMarkBrush!,
                new Rect(left, 12, m.BarWidth, 2), 0);
        }
    }

    private void DrawHarmony(DrawingContext dc, GuitarBarMetrics m)
    {
        var top = m.HarmonyTop;
        var height = 15.0;
        foreach (var slot in VM.Harmony)
        {
            var left = m.TickToX(slot.StartTick);
            var right = m.TickToX(slot.EndTick);
            var cellW = right - left - CellPad * 2;
            // Slots narrower than the padding, or entirely off-screen, are skipped.
            if (cellW <= 0 || left > Bounds.Width || right < 0) continue;
            var cell = new Rect(left + CellPad, top + CellPad, cellW, height - CellPad * 2);
            dc.FillRectangle(_harmonyBrush!, cell, 2);
            DrawChordLabel(dc, slot.Chord, cell, 11, _subTextBrush!, bold: false);
        }
    }

    private void DrawChords(DrawingContext dc, GuitarBarMetrics m)
    {
        var top = m.ChordTop;
        var height = 34.0;

        // Empty bar cells underneath, only those inside the viewport.
        for (int bar = 0; bar < m.TotalBars; bar++)
        {
            var left = m.BarLeft(bar);
            if (left > Bounds.Width) break;
            if (left + m.BarWidth < 0) continue;
            dc.FillRectangle(_emptyBrush!,
                new Rect(left, top + CellPad, m.BarWidth, height - CellPad * 2), 6);
        }
        if (VM.Pattern == null) return;
        foreach (var ev in VM.Pattern.Chords.EventsOrdered())
        {
            var left = m.TickToX(ev.StartTick);
            var right = m.TickToX(ev.EndTick);
            var cellW = right - left - CellPad * 2;
            if (cellW <= 0 || left > Bounds.Width || right < 0) continue;

            var playing = VM.PlayheadTick >= ev.StartTick && VM.PlayheadTick < ev.EndTick;
            // A chord counts as hovered when it overlaps the hovered bar's tick range
            // [bar*TicksPerBar, (bar+1)*TicksPerBar). For bar 2 that range is 2T to 3T, so a chord
            // spanning a bar line highlights from either bar.
            var hovered = _hoverBar >= 0 &&
                _hoverBar * SequencerClock.TicksPerBar < ev.EndTick &&
                (_hoverBar + 1) * SequencerClock.TicksPerBar > ev.StartTick;
            // The playing colour wins over hover, and hover wins over the plain colour.
            var brush = playing ? _chordPlayingBrush : hovered ? _chordHoverBrush : _chordBrush;

            var cell = new Rect(left + CellPad, top + CellPad, cellW, height - CellPad * 2);
            dc.FillRectangle(brush!, cell, 6);
            // The selection outline goes on the chord whose [StartTick, EndTick) range contains
            // the selected tick, drawn over its fill.
            if (VM.SelectedTick >= ev.StartTick && VM.SelectedTick < ev.EndTick)
                dc.DrawRectangle(null, _selectedPen, cell, 6);
            DrawChordLabel(dc, ev.Chord, cell, 13, _onAccentBrush!, bold: true);
        }
    }

    // One cell per bar, labelled with the strum pattern the bar owns.
    private void DrawStrumming(DrawingContext dc, GuitarBarMetrics m)
    {
        var top = m.StrummingTop;
        var height = 24.0;
        var names = VM.BarStrumNames;
        for (int bar = 0; bar < m.TotalBars; bar++)
        {
            var left = m.BarLeft(bar);
            if (left > Bounds.Width) break;
            if (left + m.BarWidth < 0) continue;
            // If the names list is shorter than the bar count, the missing bars are treated as
            // having no pattern.
            var name = bar < names.Count ? names[bar] : null;
            var cell = new Rect(left, top + CellPad, m.BarWidth, height - CellPad * 2);
            dc.FillRectangle(name == null ? _emptyBrush! : _strumOwnBrush!, cell, 6);
            if (name == null) continue;
            var text = Text(name, 11, _textBrush!);
            if (text.Width + TextPad * 2 > cell.Width) continue;
            dc.DrawText(text, new Point(cell.X + (cell.Width - text.Width) / 2,
                cell.Y + (cell.Height - text.Height) / 2));
        }
    }

    private void DrawPlaybackCursor(DrawingContext dc, GuitarBarMetrics m)
    {
        // The cursor is hidden at tick 0 as well as below it. The playhead, by contrast, still
        // draws at tick 0.
        if (VM.PlaybackCursorTick <= 0)
        {
            return;
        }

        var x = m.TickToX(VM.PlaybackCursorTick);
        if (x < 0 || x > Bounds.Width)
        {
            return;
        }

        // The line starts at y 14, below the ruler's number band.
        dc.DrawLine(_cursorPen!, new Point(x, 14), new Point(x, m.TotalHeight));
    }

    private void DrawPlayhead(DrawingContext dc, GuitarBarMetrics m)
    {
        if (VM.PlayheadTick < 0) return;
        var x = m.TickToX(VM.PlayheadTick);
        if (x < 0 || x > Bounds.Width) return;   // scrolled out of view
        dc.DrawLine(_playheadPen!, new Point(x, 14), new Point(x, m.TotalHeight));
    }

    /// <summary>Draws the chord's name spelled in the current key; falls back to the
    /// root alone when the full name doesn't fit, and draws nothing when neither fits.</summary>
    private void DrawChordLabel(DrawingContext dc, Chord chord, Rect cell, double size,
        IBrush brush, bool bold)
    {
        var text = Text(chord.ToDisplayString(VM.CurrentKey), size, brush, bold);
        // The full name needs TextPad on each side. The root-only fallback needs only TextPad in
        // total.
        if (text.Width + TextPad * 2 > cell.Width)
        {
            // With no current key, the root is spelled with the default name.
            var fallback = Text(VM.CurrentKey?.Spell(chord.Root)
                ?? Theory.Scales.KeySignature.DefaultName(chord.Root), size, brush, bold);
            if (fallback.Width + TextPad > cell.Width) return;
            text = fallback;
        }

        dc.DrawText(text, new Point(cell.X + (cell.Width - text.Width) / 2,
            cell.Y + (cell.Height - text.Height) / 2));
    }
}
