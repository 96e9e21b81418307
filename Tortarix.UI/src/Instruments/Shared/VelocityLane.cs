using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Instruments.Piano;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The lane under the note grid with one velocity bar per note. Dragging sets the velocity of the
/// notes the pointer crosses to the height under it; with Shift held the drag draws a straight ramp
/// from the press point. A drag is one gesture (<see cref="GestureStarted"/>..<see cref="GestureEnded"/>),
/// so it undoes in one step.
/// </summary>
internal sealed class VelocityLane : Control
{
    private const double BarWidth = 4, HitSlop = 3;
    private readonly NoteGrid _grid;
    private Point? _press;
    private double _lastX;

    public VelocityLane(NoteGrid grid)
    {
        _grid = grid;
        Height = 64;
        ClipToBounds = true;
    }

    public event Action? GestureStarted;
    public event Action? GestureEnded;

    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(KiwiStyle.MakeBrush(KiwiPalette.Crust), new Rect(Bounds.Size));
        ctx.DrawLine(KiwiStyle.MakePen(KiwiPalette.Overlay1), new Point(0, 0), new Point(Bounds.Width, 0));
        if (_grid.Pattern is not { } pattern || _grid.Viewport is not { } vp) return;
        foreach (var note in pattern.Events)
        {
            var x = vp.TickToX(note.StartTick);
            if (x < -BarWidth || x > Bounds.Width) continue;
            var h = note.Velocity * (Bounds.Height - 4);
            ctx.FillRectangle(NoteRenderer.GetVelocityBrush(note.Velocity), new Rect(x, Bounds.Height - h, BarWidth, h));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_grid.ReadOnly || _grid.Pattern is null) return;
        var pos = e.GetPosition(this);
        _press = pos;
        _lastX = pos.X;
        e.Pointer.Capture(this);
        GestureStarted?.Invoke();
        Paint(pos, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_press is null) return;
        Paint(e.GetPosition(this), e.KeyModifiers.HasFlag(KeyModifiers.Shift));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_press is null) return;
        _press = null;
        e.Pointer.Capture(null);
        GestureEnded?.Invoke();
    }

    private void Paint(Point pos, bool ramp)
    {
        if (_grid.Pattern is not { } pattern || _grid.Viewport is not { } vp || _press is not { } press) return;
        // A ramp spans press..pointer; a plain drag covers the stretch crossed since the last move.
        var fromX = ramp ? press.X : _lastX;
        var (left, right) = (Math.Min(fromX, pos.X) - HitSlop, Math.Max(fromX, pos.X) + HitSlop);
        foreach (var note in pattern.Events.ToArray())
        {
            var x = vp.TickToX(note.StartTick) + BarWidth / 2;
            if (x < left || x > right) continue;
            var y = ramp && Math.Abs(pos.X - press.X) > 0.5
                ? press.Y + (pos.Y - press.Y) * (x - press.X) / (pos.X - press.X)
                : pos.Y;
            _grid.Interaction.Mutator.ApplyVelocity(pattern, note, (float)(1 - y / Bounds.Height));
        }
        _lastX = pos.X;
        _grid.InvalidateVisual();
        InvalidateVisual();
    }
}
