using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>The "+" card at the end of the effect strip; a click opens the effect picker.</summary>
internal sealed class EffectAddCard : Avalonia.Controls.Control
{
    private const double Size = 44;

    public EffectAddCard()
    {
        Width = Size;
        Height = Size;
        Cursor = new Cursor(StandardCursorType.Hand);
        Avalonia.Controls.ToolTip.SetTip(this, "Add an effect");
    }

    public event Action? Clicked;

    public override void Render(DrawingContext dc)
    {
        var pen = new Pen(KiwiStyle.MakeBrush(KiwiPalette.Active.Border), 1, new DashStyle([4, 3], 0));
        dc.DrawRectangle(IsPointerOver ? KiwiStyle.MakeBrush(KiwiPalette.Active.Hover) : Brushes.Transparent,
            pen, new Rect(0.5, 0.5, Size - 1, Size - 1), 8, 8);
        var plus = KiwiStyle.FormatText("+", 20, KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary), KiwiStyle.UITypeface);
        dc.DrawText(plus, new Point((Size - plus.Width) / 2, (Size - plus.Height) / 2));
    }

    /// <summary>
    /// Render reads IsPointerOver for the hover fill, so entering and leaving must each force a
    /// redraw.
    /// </summary>
    protected override void OnPointerEntered(PointerEventArgs e) { base.OnPointerEntered(e); InvalidateVisual(); }

    protected override void OnPointerExited(PointerEventArgs e) { base.OnPointerExited(e); InvalidateVisual(); }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Counts as a click only for a left-button press whose release lands inside the card.
        // Releasing outside cancels it.
        if (e.InitialPressMouseButton == MouseButton.Left && new Rect(Bounds.Size).Contains(e.GetPosition(this)))
            Clicked?.Invoke();
    }
}
