using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// A small horizontal keyboard over <see cref="LowNote"/>..<see cref="HighNote"/> for the
/// keyswitch dialog: a click reports the key, and <see cref="BoundNote"/> is lit. Changing the
/// range or the bound key does not redraw; the dialog asks for the redraw.
/// </summary>
internal sealed class KeyswitchPianoStrip : Control
{
    private static readonly bool[] BlackKeyMap =
        [false, true, false, true, false, false, true, false, true, false, true, false];
    private const double BlackHeightRatio = 0.6, BlackWidthRatio = 0.6;

    public KeyswitchPianoStrip()
    {
        Height = 56;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public int LowNote { get; set; } = 24;
    public int HighNote { get; set; } = 43;

    /// <summary>The key drawn as bound; -1 for none.</summary>
    public int BoundNote { get; set; } = -1;

    public event Action<int>? NoteClicked;

    public override void Render(DrawingContext ctx)
    {
        var whites = WhiteKeys();
        if (whites.Count == 0) return;
        var w = Bounds.Width / whites.Count;
        var h = Bounds.Height;
        var border = KiwiStyle.MakePen(KiwiPalette.Overlay1);
        var bound = KiwiStyle.MakeBrush(KiwiPalette.Primary);
        for (var i = 0; i < whites.Count; i++)
        {
            var fill = whites[i] == BoundNote ? bound : Brushes.WhiteSmoke;
            ctx.DrawRectangle(fill, border, new Rect(i * w, 0, w, h));
        }
        foreach (var (midi, rect) in BlackKeys(w, h))
            ctx.DrawRectangle(midi == BoundNote ? bound : Brushes.Black, border, rect);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pos = e.GetPosition(this);
        var whites = WhiteKeys();
        if (whites.Count == 0) return;
        var w = Bounds.Width / whites.Count;
        // Black keys lie over the white ones, so they are tested first.
        foreach (var (midi, rect) in BlackKeys(w, Bounds.Height))
        {
            if (!rect.Contains(pos)) continue;
            NoteClicked?.Invoke(midi);
            e.Handled = true;
            return;
        }
        var index = (int)(pos.X / w);
        if (index < 0 || index >= whites.Count) return;
        NoteClicked?.Invoke(whites[index]);
        e.Handled = true;
    }

    private List<int> WhiteKeys() =>
        Enumerable.Range(LowNote, Math.Max(0, HighNote - LowNote + 1)).Where(m => !BlackKeyMap[m % 12]).ToList();

    /// <summary>Each black key sits across the boundary after the white key below it.</summary>
    private IEnumerable<(int Midi, Rect Rect)> BlackKeys(double whiteWidth, double height)
    {
        var whiteIndex = -1;
        for (var midi = LowNote; midi <= HighNote; midi++)
        {
            if (!BlackKeyMap[midi % 12])
            {
                whiteIndex++;
                continue;
            }
            var x = (whiteIndex + 1) * whiteWidth - whiteWidth * BlackWidthRatio / 2;
            yield return (midi, new Rect(x, 0, whiteWidth * BlackWidthRatio, height * BlackHeightRatio));
        }
    }
}
