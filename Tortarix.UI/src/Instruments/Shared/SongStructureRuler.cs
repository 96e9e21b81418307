using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// A thin strip above the piano roll showing the song's sections side by side, each as wide as
/// its share of the song, with the section being edited highlighted: where the open pattern sits
/// in the song. It reads the sections through the chord strip service, which follows the open
/// section.
/// </summary>
internal sealed class SongStructureRuler : Control
{
    private const double RulerHeight = 18;
    private const double Gap = 2;

    private readonly EditorServices _editorServices;

    public SongStructureRuler(EditorServices editorServices)
    {
        _editorServices = editorServices;
        Height = RulerHeight;
        ClipToBounds = true;
        // Section and selection changes come from the bus, possibly off the UI thread.
        editorServices.ChordStrip.SectionsChanged += () => Dispatcher.UIThread.Post(InvalidateVisual);
        KiwiPalette.ThemeChanged += InvalidateVisual;
    }

    public override void Render(DrawingContext dc)
    {
        var service = _editorServices.ChordStrip;
        var sections = service.Sections;
        long total = sections.Sum(s => s.LengthTicks);
        dc.FillRectangle(KiwiStyle.MakeBrush(KiwiPalette.Crust), new Rect(Bounds.Size));
        if (total <= 0 || Bounds.Width <= 0) return;

        var open = service.OpenSection;
        var text = KiwiStyle.MakeBrush(KiwiPalette.Text);
        var dim = KiwiStyle.MakeBrush(KiwiPalette.SubText0);
        double x = 0;
        foreach (var section in sections)
        {
            double width = Bounds.Width * section.LengthTicks / total;
            bool isOpen = ReferenceEquals(section, open);
            var cell = new Rect(x + Gap / 2, 1, Math.Max(0, width - Gap), Bounds.Height - 2);
            dc.FillRectangle(KiwiStyle.MakeBrush(isOpen ? KiwiPalette.Good : KiwiPalette.Surface, isOpen ? (byte)140 : (byte)255), cell, 4);

            // A name that does not fit its cell is left out rather than clipped.
            var label = KiwiStyle.FormatText(section.Name, KiwiStyle.FontTiny, isOpen ? text : dim,
                isOpen ? KiwiStyle.UITypeface : KiwiStyle.NormalTypeface);
            if (label.Width < cell.Width - 6)
                dc.DrawText(label, new Point(cell.X + (cell.Width - label.Width) / 2, cell.Y + (cell.Height - label.Height) / 2));
            x += width;
        }
    }
}
