/*
 * Draws four draggable handles joined by a line, each handle's height showing one of the view
 * model's macros 3 through 6. The user drags a handle vertically to set that macro. A press within
 * 10 units of a handle picks it and captures the pointer, each move writes the new value through
 * SetMacro, and release clears the pick and raises ValueChanged once per drag. Repaints follow
 * property-change notifications for Macro3 to Macro6, so values set elsewhere show up too.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.UI.Core;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// Interactive curve editor for The Sidekick's four lane-duck amounts.
/// N handles at a fixed vertical grid (each has its own X). Drag to set.
/// Writes through EffectCardViewModel.SetMacro (the shared, history-agnostic
/// setter).
/// </summary>
internal sealed class SidekickCurveEditor : Control
{
    private readonly EffectCardViewModel _vm;
    /// <summary>
    /// Index of the handle being dragged, or -1 when none. Pointer moves are ignored while it is
    /// -1.
    /// </summary>
    private int _dragHandle = -1;

    private const double EditorWidth = 280;
    private const double EditorHeight = 96;
    private const double HandleRadius = 6.0;
    private const double EdgeInset = 8;
    private const int FirstCustomMacroIndex = 3; // Sidekick macros 3–6 = the four custom lanes
    private const int HandleCount = 4;

    public SidekickCurveEditor(EffectCardViewModel vm)
    {
        _vm = vm;
        Width = EditorWidth;
        Height = EditorHeight;
        ClipToBounds = true;

        _vm.PropertyChanged += (_, e) =>
        {
            // Only these four names trigger a repaint; changes to other macros leave the drawing
            // as it is.
            if (e.PropertyName == "Macro3" || e.PropertyName == "Macro4" ||
                e.PropertyName == "Macro5" || e.PropertyName == "Macro6")
                InvalidateVisual();
        };
    }

    public event Action? ValueChanged;

    public override void Render(DrawingContext dc)
    {
        var borderBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var bgBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.SurfaceRaised);
        var accentBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var dimBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.AccentDim);

        var bounds = new Rect(0, 0, EditorWidth, EditorHeight);
        dc.DrawRectangle(bgBrush, KiwiStyle.MakePen(KiwiPalette.Active.Border, 1), bounds, 4, 4);

        // Horizontal reference line at mid-height.
        var refPen = new Pen(borderBrush, 1, new DashStyle(new[] { 2.0, 3.0 }, 0));
        double yMid = EditorHeight / 2;
        dc.DrawLine(refPen, new Point(0, yMid), new Point(EditorWidth, yMid));

        // Vertical grid at the handle X positions.
        for (int i = 1; i < HandleCount; i++)
        {
            // Grid lines are drawn for handles 1 to 3 only, so the last one falls on the right
            // handle at x 272 and none is drawn at the left handle.
            double x = HandleX(i);
            dc.DrawLine(refPen, new Point(x, 0), new Point(x, EditorHeight));
        }

        // Polyline through the handle points.
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(GetHandlePoint(0), false);
            for (int i = 1; i < HandleCount; i++)
                ctx.LineTo(GetHandlePoint(i));
            ctx.EndFigure(false);
        }
        dc.DrawGeometry(null, new Pen(accentBrush, 2), geo);

        // Handle dots with a subtle halo ring.
        for (int i = 0; i < HandleCount; i++)
        {
            var p = GetHandlePoint(i);
            dc.DrawEllipse(accentBrush, null, p, HandleRadius, HandleRadius);
            // The halo is one unit wider than the dot. At values 0 or 1 the dots sit on the top or
            // bottom edge, and ClipToBounds cuts them in half.
            dc.DrawEllipse(null, new Pen(dimBrush, 1.5), p, HandleRadius + 1, HandleRadius + 1);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_dragHandle < 0) return;
        var pos = e.GetPosition(this);
        // Inverse of GetHandlePoint's y mapping. Clamping keeps the value in 0..1 when the
        // captured pointer leaves the control, and x is ignored.
        double normY = Math.Clamp(1.0 - (pos.Y / EditorHeight), 0.0, 1.0);
        _vm.SetMacro(FirstCustomMacroIndex + _dragHandle, (float)normY);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var pos = e.GetPosition(this);
        // The 10-unit hit radius is larger than the 6-unit dot. Where handles overlap, the lowest
        // index wins, and a miss leaves the event unhandled.
        const double hitRadiusSq = 10.0 * 10.0;
        for (int i = 0; i < HandleCount; i++)
        {
            var p = GetHandlePoint(i);
            double dx = pos.X - p.X, dy = pos.Y - p.Y;
            if (dx * dx + dy * dy <= hitRadiusSq)
            {
                _dragHandle = i;
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (_dragHandle < 0) return;
        _dragHandle = -1;
        // Fired only on release of a drag, not on each move.
        ValueChanged?.Invoke();
    }

    private Point GetHandlePoint(int index)
    {
        float norm = _vm.GetMacro(FirstCustomMacroIndex + index);
        // A value of 0 puts the handle at the bottom (y 96) and 1 puts it at the top; 0.25 gives y
        // 72.
        return new Point(HandleX(index), (1.0 - norm) * EditorHeight);
    }

    /// <summary>
    /// The end handles are inset 8 units from the edges, while the inner two split the full width
    /// into thirds. This gives x values of 8, about 93.3, about 186.7 and 272.
    /// </summary>
    private static double HandleX(int index) =>
        index == 0 ? EdgeInset :
        index == HandleCount - 1 ? EditorWidth - EdgeInset :
        EditorWidth * (index / (double)(HandleCount - 1));
}
