using Avalonia;
using Tortarix.UI.Instruments.Shared;

namespace Tortarix.UI.Instruments.Piano;

/// <summary>
/// The shared mapping between ticks/pitches and pixels for one piano roll: the grid, the key strip
/// and the lanes under the grid all read it. Rows run top-down from the highest key; row 0 is
/// <c>LowestMidi + KeyCount - 1</c>. Scroll offsets are in pixels; <see cref="TickWidth"/> is pixels
/// per tick.
/// </summary>
public sealed class PianoRollViewport
{
    private const double MinRowHeight = 4, MaxRowHeight = 48;
    private const double MinTickWidth = 0.005, MaxTickWidth = 2.0;

    public PianoRollViewport() => Scale = new TickScale(this);

    public double RowHeight { get; set; } = 16;
    public int KeyCount { get; set; } = NoteSelection.DefaultKeyCount;
    public int LowestMidi { get; set; } = NoteSelection.DefaultLowestMidi;
    public double ScrollX { get; set; }
    public double ScrollY { get; set; }

    /// <summary>Pixels per tick; the default shows a 4/4 bar (1920 ticks) in 240 px.</summary>
    public double TickWidth { get; set; } = 0.125;

    public double ContentHeight => KeyCount * RowHeight;

    /// <summary>The time axis alone, for lanes that line up with the grid.</summary>
    public TickScale Scale { get; }

    public double TickToX(long tick) => tick * TickWidth - ScrollX;

    public long XToTick(double x) => (long)Math.Floor((x + ScrollX) / TickWidth);

    public double TickWidthToPixels(long ticks) => ticks * TickWidth;

    public double MidiToY(int midi) => (LowestMidi + KeyCount - 1 - midi) * RowHeight - ScrollY;

    public int YToMidi(double y) => LowestMidi + KeyCount - 1 - (int)Math.Floor((y + ScrollY) / RowHeight);

    public Rect NoteRect(long startTick, long durationTicks, int midi) =>
        new(TickToX(startTick), MidiToY(midi), TickWidthToPixels(durationTicks), RowHeight);

    /// <summary>
    /// The height the key rows may use. Nothing in this build draws a beat ruler under the grid,
    /// so the rows get the whole height.
    /// </summary>
    public double GridHeight(Size bounds) => Math.Max(0, bounds.Height);

    /// <summary>Keeps the scroll inside the content: the given length across, all keys down.</summary>
    public void ClampScroll(Size bounds, long lengthTicks)
    {
        var maxX = Math.Max(0, TickWidthToPixels(lengthTicks) - bounds.Width);
        ScrollX = Math.Clamp(ScrollX, 0, maxX);
        var maxY = Math.Max(0, ContentHeight - GridHeight(bounds));
        ScrollY = Math.Clamp(ScrollY, 0, maxY);
    }

    /// <summary>Zooms the time axis by <paramref name="factor"/>, keeping the tick under x in place.</summary>
    public void ZoomHorizontal(double factor, double x)
    {
        var anchor = (x + ScrollX) / TickWidth;
        TickWidth = Math.Clamp(TickWidth * factor, MinTickWidth, MaxTickWidth);
        ScrollX = anchor * TickWidth - x;
    }

    /// <summary>Zooms the pitch axis by <paramref name="factor"/>, keeping the row under y in place.</summary>
    public void ZoomVertical(double factor, double y)
    {
        var anchor = (y + ScrollY) / RowHeight;
        RowHeight = Math.Clamp(RowHeight * factor, MinRowHeight, MaxRowHeight);
        ScrollY = anchor * RowHeight - y;
    }

    public void ScrollBy(double dx, double dy)
    {
        ScrollX += dx;
        ScrollY += dy;
    }

    /// <summary>Scrolls so the row of <paramref name="midi"/> sits in the middle of a view of the given height.</summary>
    public void CenterOnMidi(int midi, double height) =>
        ScrollY = (LowestMidi + KeyCount - 1 - midi) * RowHeight + RowHeight / 2 - height / 2;

    /// <summary>Scrolls the least needed to bring the tick into a view of the given width.</summary>
    public void EnsureTickVisible(long tick, double width)
    {
        var x = TickToX(tick);
        if (x < 0)
            ScrollX += x;
        else if (x > width)
            ScrollX += x - width;
        ScrollX = Math.Max(0, ScrollX);
    }

    /// <summary>The pitches whose rows are on screen in a view of the given height, lowest to highest.</summary>
    public (int Min, int Max) GenerationMidiRange(double height)
    {
        int top = LowestMidi + KeyCount - 1;
        int max = Math.Clamp(YToMidi(0), LowestMidi, top);
        int min = Math.Clamp(YToMidi(Math.Max(0, GridHeight(new Size(0, height)) - 1)), LowestMidi, top);
        return (min, max);
    }
}
