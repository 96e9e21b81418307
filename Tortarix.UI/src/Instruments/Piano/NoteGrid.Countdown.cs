using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Piano;

public sealed partial class NoteGrid
{
    /// <summary>The recording count-in: the beats still to go, large, over a dimmed grid.</summary>
    private static void DrawCountdownOverlay(DrawingContext ctx, Size size, int beats)
    {
        ctx.FillRectangle(new SolidColorBrush(Colors.Black, 0.45), new Rect(size));
        // Text is 40% of the grid's height, kept between 24 and 160: a 200-pixel grid gets 80, a
        // 600-pixel one 160.
        var text = new FormattedText(beats.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, KiwiStyle.UITypeface, Math.Clamp(size.Height * 0.4, 24, 160),
            KiwiStyle.MakeBrush(KiwiPalette.Primary));
        ctx.DrawText(text, new Point((size.Width - text.Width) / 2, (size.Height - text.Height) / 2));
    }
}
