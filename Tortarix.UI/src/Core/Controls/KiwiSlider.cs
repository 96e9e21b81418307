/*
 * Draws a horizontal track with an accent fill and a round thumb, optionally flanked by text
 * labels, and turns pointer presses and drags into a value between fixed bounds. Render,
 * MeasureOverride and SetValueFromPointer each work out the label widths and track edges, and
 * Render and SetValueFromPointer use the same formula, so a pointer position maps onto the track
 * as drawn. Brushes are static and shared by every instance, and EnsureBrushes rebuilds them when
 * the theme cache generation moves. Only pointer input raises ValueChanged; assigning Value just
 * clamps and repaints.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Core.Controls;

/// <summary>Horizontal slider with theme colours and optional side labels.</summary>
internal sealed class KiwiSlider : Control
{
    private const double TrackHeight   = 4;
    private const double ThumbRadius   = 6;
    private const double ControlHeight = 24;
    private const double LabelGap      = 6;

    /// <summary>
    /// Static, so all sliders share one set of brushes; they stay unset until the first
    /// EnsureBrushes call, which Render makes before drawing.
    /// </summary>
    private static IBrush _trackBrush    = null!;
    private static IBrush _fillBrush     = null!;
    private static IBrush _thumbBrush    = null!;
    private static IBrush _thumbHoverBrush = null!;
    private static IBrush _labelBrush    = null!;
    private static int _gen = -1;

    private readonly double     _min;
    private readonly double     _max;
    private          double     _value;
    private          string?    _leftLabel;
    private          string?    _rightLabel;
    private          bool       _isDragging;
    private          bool       _isHovered;

    /// <summary>Called when the user drags the slider to a new value.</summary>
    public Action<double>? ValueChanged;

    public double Value
    {
        get => _value;
        set
        {
            // Input outside the bounds is clamped, so 15 with bounds 0..10 stores 10. A change
            // under 1e-9 is ignored to avoid a needless repaint, and ValueChanged is never raised
            // from here.
            var v = Math.Clamp(value, _min, _max);
            if (Math.Abs(_value - v) < 1e-9)
                return;
            _value = v;
            InvalidateVisual();
        }
    }

    public double Minimum => _min;
    public double Maximum => _max;

    public string? LeftLabel
    {
        get => _leftLabel;
        set
        {
            _leftLabel = value;
            InvalidateMeasure();
        }
    }

    public string? RightLabel
    {
        get => _rightLabel;
        set
        {
            _rightLabel = value;
            InvalidateMeasure();
        }
    }

    public KiwiSlider(double min, double max)
    {
        // Equal bounds are allowed; the slider then has zero range and always sits at min.
        if (min > max) throw new ArgumentException($"min ({min}) must be <= max ({max})", nameof(min));
        _min   = min;
        _max   = max;
        _value = min;
        Focusable = false;
        Cursor = new Cursor(StandardCursorType.Hand);
        // The handler resets the shared generation stamp and repaints, so the next Render's
        // EnsureBrushes compares against ThemeBrushCache.Generation afresh and picks up the new
        // palette.
        KiwiPalette.ThemeChanged += () => { _gen = -1; InvalidateVisual(); };
    }

    public override void Render(DrawingContext dc)
    {
        EnsureBrushes();
        var totalW = Bounds.Width;
        var h      = Bounds.Height;

        FormattedText? leftFt  = null;
        FormattedText? rightFt = null;
        double leftW  = 0;
        double rightW = 0;

        if (_leftLabel is not null)
        {
            leftFt = MakeLabel(_leftLabel);
            leftW  = leftFt.Width + LabelGap;
        }

        if (_rightLabel is not null)
        {
            rightFt = MakeLabel(_rightLabel);
            rightW  = rightFt.Width + LabelGap;
        }

        // From left to right the layout is: the left label, its gap, one more gap, the track, a
        // gap, the right label's gap, then the right label. With a 30-wide left label, leftW is 36
        // and the track starts at 42; with no labels it starts at 6.
        var trackLeft  = leftW + LabelGap;
        var trackRight = totalW - rightW - LabelGap;
        // Clamped at zero so a control narrower than its labels draws an empty track rather than a
        // rectangle of negative width.
        var trackW     = Math.Max(0, trackRight - trackLeft);
        var trackY     = (h - TrackHeight) / 2.0;

        // Draw labels
        if (leftFt is not null)
            dc.DrawText(leftFt, new Point(0, (h - leftFt.Height) / 2.0));

        if (rightFt is not null)
            dc.DrawText(rightFt, new Point(totalW - rightFt.Width, (h - rightFt.Height) / 2.0));

        // Track background
        var trackRect = new Rect(trackLeft, trackY, trackW, TrackHeight);
        dc.DrawRectangle(_trackBrush, null, trackRect, TrackHeight / 2, TrackHeight / 2);

        // Fill
        var range = _max - _min;
        // Zero range gives frac 0 instead of dividing by zero; value 2.5 in 0..10 gives frac 0.25,
        // which places both the fill end and the thumb a quarter of the way along.
        var frac  = range > 0 ? (_value - _min) / range : 0;
        var fillW = trackW * frac;

        if (fillW > 0)
        {
            var fillRect = new Rect(trackLeft, trackY, fillW, TrackHeight);
            dc.DrawRectangle(_fillBrush, null, fillRect, TrackHeight / 2, TrackHeight / 2);
        }

        // Thumb
        var thumbX = trackLeft + trackW * frac;
        var thumbY = h / 2.0;
        // The hover brush stays on during a drag even after the pointer leaves the control,
        // because only _isHovered is cleared on exit.
        var thumbBrush = _isHovered || _isDragging ? _thumbHoverBrush : _thumbBrush;
        dc.DrawEllipse(thumbBrush, null, new Point(thumbX, thumbY), ThumbRadius, ThumbRadius);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // With unbounded width the control asks for 60 units plus each label's width and gap; with
        // a bounded width it takes all of it. Height is always 24.
        double labelSpace = 60;

        if (_leftLabel is not null)
            labelSpace += MakeLabel(_leftLabel).Width + LabelGap;

        if (_rightLabel is not null)
            labelSpace += MakeLabel(_rightLabel).Width + LabelGap;

        double w = double.IsInfinity(availableSize.Width)
            ? labelSpace
            : availableSize.Width;

        return new Size(w, ControlHeight);
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        _isHovered = true;
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _isHovered = false;
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _isDragging = true;
        // Capturing the pointer keeps move and release events coming here while dragging outside
        // the bounds; the press itself already jumps the value to the clicked spot.
        e.Pointer.Capture(this);
        SetValueFromPointer(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Moves without a prior press on this control, such as plain hovering, change nothing.
        if (!_isDragging) return;
        SetValueFromPointer(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _isDragging = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void SetValueFromPointer(double pointerX)
    {
        double leftW  = _leftLabel is not null ? MakeLabel(_leftLabel).Width + LabelGap : 0;
        double rightW = _rightLabel is not null ? MakeLabel(_rightLabel).Width + LabelGap : 0;
        double trackLeft  = leftW + LabelGap;
        double trackRight = Bounds.Width - rightW - LabelGap;
        // The track edges match Render, but the width is clamped at 1 so the division below never
        // divides by zero. With no labels and a width of 212 the track runs from 6 to 206; a
        // pointer at 56 gives frac 0.25, which in 0..10 is 2.5.
        double trackW     = Math.Max(1, trackRight - trackLeft);

        // Positions left or right of the track clamp to min or max.
        var frac = Math.Clamp((pointerX - trackLeft) / trackW, 0, 1);
        var newVal = _min + frac * (_max - _min);

        if (Math.Abs(newVal - _value) < 1e-9) return;

        _value = newVal;
        InvalidateVisual();
        ValueChanged?.Invoke(_value);
    }

    /// <summary>
    /// The gray fallback covers calls made before EnsureBrushes has run, such as a MeasureOverride
    /// before the first Render.
    /// </summary>
    private static FormattedText MakeLabel(string text)
        => new(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            KiwiStyle.NormalTypeface,
            11,
            _labelBrush ?? Brushes.Gray);

    private static void EnsureBrushes()
    {
        // Brushes are rebuilt only when the theme cache generation differs from the stored one;
        // fill and thumb share the accent colour, and the hover thumb uses the primary text
        // colour.
        if (_gen == ThemeBrushCache.Generation) return;
        _gen = ThemeBrushCache.Generation;
        _trackBrush      = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        _fillBrush       = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        _thumbBrush      = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        _thumbHoverBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary);
        _labelBrush      = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
    }
}
