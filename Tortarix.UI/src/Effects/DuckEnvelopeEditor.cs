/*
 * Draws a ducking envelope as a filled dip whose depth, attack and release come from three
 * view-model macros, and lets the user drag the attack and release handles to edit two of them.
 * Render and the pointer handlers share the FloorY, AttackX and ReleaseX helpers, so a handle is
 * hit-tested where it was drawn. A press picks a handle and captures the pointer, each move turns
 * the x position into ms and writes the macro back, and the release ends the drag and raises
 * ValueChanged. Macro changes made elsewhere arrive through PropertyChanged and cause a redraw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Audio.Effects;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// Sidechain ducking envelope editor: depth from macro 0, attack (2) and release (3) in ms,
/// drawn as a dip after a fixed trigger marker with a short fixed hold. The attack and
/// release handles are draggable; ValueChanged fires once per drag.
/// </summary>
internal sealed class DuckEnvelopeEditor : Control
{
    /// <summary>
    /// Slots in the shared view model's macro list; this editor reads no slot 1.
    /// </summary>
    private const int AmountMacroIndex = 0;
    private const int AttackMacroIndex = 2;
    private const int ReleaseMacroIndex = 3;

    /// <summary>
    /// With these sizes the plot runs from x 14 to 546 (532 px wide) and from y 22 to 92 (70 px
    /// tall).
    /// </summary>
    private const double ViewWidth = 560;
    private const double ViewHeight = 110;
    private const double Pad = 14;
    private const double TopArea = 22;
    private const double BottomArea = 18;
    private const double HandleRadius = 6;

    /// Fixed hold width, in pixels, between the attack and release segments.
    private const double HoldPx = 16;

    /// Fraction of the plot width where the trigger (peak) is marked.
    private const double TriggerFrac = 0.1;

    /// Fixed total ms the plot's horizontal span represents.
    private const double WindowMs = 720;

    /// <summary>
    /// The view model holds the macro values; the editor only reads and writes them through
    /// GetMacro and SetMacro.
    /// </summary>
    private readonly EffectCardViewModel _vm;

    /// -1 = none, 0 = attack handle, 1 = release handle.
    private int _dragHandle = -1;

    /// <summary>
    /// Raised from OnPointerReleased, and only when a handle drag was in progress.
    /// </summary>
    public event Action? ValueChanged;

    public DuckEnvelopeEditor(EffectCardViewModel vm)
    {
        _vm = vm;
        Width = ViewWidth;
        Height = ViewHeight;
        ClipToBounds = true;

        // Only the three macros this editor draws trigger a redraw; other property changes are
        // ignored.
        _vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                // Redraw whenever one of the shared macros changes elsewhere.
                case nameof(EffectCardViewModel.Macro0):
                case nameof(EffectCardViewModel.Macro2):
                case nameof(EffectCardViewModel.Macro3):
                    InvalidateVisual();
                    break;
            }
        };
    }

    private double PlotLeft => Pad;

    private double PlotRight => ViewWidth - Pad;

    private double PlotTop => TopArea;

    private double PlotBottom => ViewHeight - BottomArea;

    private double PlotWidth => PlotRight - PlotLeft;

    private double TriggerX => PlotLeft + TriggerFrac * PlotWidth;

    public override void Render(DrawingContext dc)
    {
        var border = KiwiStyle.MakeBrush(KiwiPalette.Active.Border);
        var secondary = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        var accent = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var fill = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent, 60);

        // Solid dark card background.
        var cardFill = KiwiStyle.MakeBrush("#0B1408");
        var bounds = new Rect(0, 0, ViewWidth, ViewHeight);
        dc.DrawRectangle(cardFill, KiwiStyle.MakePen(KiwiPalette.Active.Border), bounds, 6, 6);

        // Only the release point is limited to PlotRight, so a long release still leaves its
        // handle on the plot; the attack and hold points are not limited, and ClipToBounds hides
        // anything drawn past the control.
        var topY = PlotTop;
        var floorY = FloorY();
        var attackX = AttackX();
        var holdX = attackX + HoldPx;
        var releaseX = Math.Min(ReleaseX(holdX), PlotRight);

        // The dashed line at the plot top marks the level with no reduction, which the dip falls
        // from and returns to.
        var unity = new Pen(border, 1, new DashStyle([3, 3], 0));
        dc.DrawLine(unity, new Point(PlotLeft, topY), new Point(PlotRight, topY));

        // Dashed vertical marker over the trigger: the peak its attack rises from.
        var triggerPen = new Pen(secondary, 1, new DashStyle([2, 3], 0));
        dc.DrawLine(triggerPen, new Point(TriggerX, topY), new Point(TriggerX, PlotBottom));

        // The dip: flat top up to the trigger, drop to the floor at the attack, flat at the
        // floor through the hold, then rise back to the top at release.
        var vertices = new[]
        {
            new Point(PlotLeft, topY),
            new Point(TriggerX, topY),
            new Point(attackX, floorY),
            new Point(holdX, floorY),
            new Point(releaseX, topY),
            new Point(PlotRight, topY),
        };

        // The tinted area starts at the bottom-left corner, follows the envelope and returns along
        // the bottom edge, so it covers everything under the curve.
        var fillGeometry = new StreamGeometry();
        using (var ctx = fillGeometry.Open())
        {
            ctx.BeginFigure(new Point(PlotLeft, PlotBottom), isFilled: true);
            foreach (var pt in vertices)
                ctx.LineTo(pt);
            ctx.LineTo(new Point(PlotRight, PlotBottom));
            ctx.EndFigure(isClosed: true);
        }
        dc.DrawGeometry(fill, null, fillGeometry);

        // The outline is a separate open figure so the stroke does not run down the sides or along
        // the bottom.
        var lineGeometry = new StreamGeometry();
        using (var ctx = lineGeometry.Open())
        {
            ctx.BeginFigure(vertices[0], isFilled: false);
            for (var i = 1; i < vertices.Length; i++)
                ctx.LineTo(vertices[i]);
            ctx.EndFigure(isClosed: false);
        }
        dc.DrawGeometry(null, new Pen(accent, 2), lineGeometry);

        // These are the same two points OnPointerPressed hit-tests against.
        DrawHandle(dc, accent, secondary, new Point(attackX, floorY));
        DrawHandle(dc, accent, secondary, new Point(releaseX, topY));

        DrawLabels(dc, secondary);
    }

    private static void DrawHandle(DrawingContext dc, IBrush accent, IBrush ring, Point p)
    {
        dc.DrawEllipse(accent, null, p, HandleRadius, HandleRadius);
        dc.DrawEllipse(null, new Pen(ring, 1.5), p, HandleRadius + 1, HandleRadius + 1);
    }

    private void DrawLabels(DrawingContext dc, IBrush sub)
    {
        var title = KiwiStyle.SectionHeaderText("Response", sub);
        dc.DrawText(title, new Point(PlotLeft, (TopArea - title.Height) / 2));

        var attackDisplay = _vm.Macros[AttackMacroIndex].FormatDisplay(_vm.GetMacro(AttackMacroIndex));
        var releaseDisplay = _vm.Macros[ReleaseMacroIndex].FormatDisplay(_vm.GetMacro(ReleaseMacroIndex));
        var macro = KiwiStyle.FormatText($"Attack {attackDisplay}  ·  Release {releaseDisplay}", 11,
            KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary), KiwiStyle.NormalTypeface);
        dc.DrawText(macro, new Point(PlotRight - macro.Width, (TopArea - macro.Height) / 2));

        var fast = KiwiStyle.FormatText("fast duck", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(fast, new Point(TriggerX + 4, PlotBottom + 3));

        var slow = KiwiStyle.FormatText("slow recovery", 11, sub, KiwiStyle.NormalTypeface);
        dc.DrawText(slow, new Point(PlotRight - slow.Width, PlotBottom + 3));
    }

    /// The floor sits between 0.18 and 0.82 of the plot height, deeper as the amount macro rises.
    private double FloorY()
    {
        // Amount 0 gives depth 0.18 and amount 1 gives 0.82; at 0.5 the depth is 0.5, so the floor
        // sits at 22 + 0.5 × 70 = 57.
        double depth = 0.18 + _vm.GetMacro(AmountMacroIndex) * 0.64;
        return PlotTop + depth * (PlotBottom - PlotTop);
    }

    private double AttackX()
    {
        var ms = _vm.Macros[AttackMacroIndex].ToDisplay(_vm.GetMacro(AttackMacroIndex));
        // TriggerX is 14 + 0.1 × 532 = 67.2; an attack of 72 ms adds 72 / 720 × 532 = 53.2 px,
        // placing the handle at 120.4.
        return TriggerX + (ms / WindowMs) * PlotWidth;
    }

    private double ReleaseX(double holdX)
    {
        var ms = _vm.Macros[ReleaseMacroIndex].ToDisplay(_vm.GetMacro(ReleaseMacroIndex));
        // Release is measured from the end of the hold, so changing the attack also shifts the
        // release handle by the same distance.
        return holdX + (ms / WindowMs) * PlotWidth;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var pos = e.GetPosition(this);
        // Positions are rebuilt with the same helpers and the same PlotRight limit as Render, so
        // hits match what is on screen.
        var attack = new Point(AttackX(), FloorY());
        var release = new Point(Math.Min(ReleaseX(AttackX() + HoldPx), PlotRight), PlotTop);

        // The attack handle is tested first, so when the two handles overlap the attack wins; a
        // press on neither is left unhandled.
        if (WithinHandle(pos, attack))
            _dragHandle = 0;
        else if (WithinHandle(pos, release))
            _dragHandle = 1;
        else
            return;

        // Capturing keeps move and release events coming to this editor even when the pointer
        // leaves its bounds.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_dragHandle < 0)
            return;

        var pos = e.GetPosition(this);

        if (_dragHandle == 0)
        {
            // Inverse of AttackX: the pixel offset from the trigger becomes ms, limited to the
            // display values of the macro's Min and Max.
            var ms = Math.Clamp((pos.X - TriggerX) / PlotWidth * WindowMs,
                _vm.Macros[AttackMacroIndex].ToDisplay(_vm.Macros[AttackMacroIndex].Min),
                _vm.Macros[AttackMacroIndex].ToDisplay(_vm.Macros[AttackMacroIndex].Max));
            SetMacroFromMs(AttackMacroIndex, ms);
        }
        else
        {
            // The offset is taken from the current hold end, matching ReleaseX, and uses the raw
            // pointer x rather than the PlotRight-limited position.
            var releaseBaseX = AttackX() + HoldPx;
            var ms = Math.Clamp((pos.X - releaseBaseX) / PlotWidth * WindowMs,
                _vm.Macros[ReleaseMacroIndex].ToDisplay(_vm.Macros[ReleaseMacroIndex].Min),
                _vm.Macros[ReleaseMacroIndex].ToDisplay(_vm.Macros[ReleaseMacroIndex].Max));
            SetMacroFromMs(ReleaseMacroIndex, ms);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (_dragHandle < 0)
            return;
        // The drag state is cleared before ValueChanged fires, so a listener sees no drag in
        // progress.
        _dragHandle = -1;

        // Fires once on release rather than on every move.
        ValueChanged?.Invoke();
    }

    private static bool WithinHandle(Point pos, Point handle)
    {
        var dx = pos.X - handle.X;
        var dy = pos.Y - handle.Y;
        // Comparing squared distances avoids a square root; the hit area is a circle of 12 px,
        // twice the drawn radius.
        return dx * dx + dy * dy <= (HandleRadius * 2) * (HandleRadius * 2);
    }

    private void SetMacroFromMs(int macroIndex, double ms)
    {
        var macro = _vm.Macros[macroIndex];
        // Linear map from the display range onto the normalized range: for a macro with display
        // range 0 to 500 ms and normalized range 0 to 1, 125 ms gives 0.25.
        var normalized = macro.Min + (ms - macro.DisplayMin) / (macro.DisplayMax - macro.DisplayMin) * (macro.Max - macro.Min);
        _vm.SetMacro(macroIndex, (float)normalized);
        InvalidateVisual();
    }
}
