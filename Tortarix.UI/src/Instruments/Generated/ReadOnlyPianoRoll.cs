using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;
using System.Globalization;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Instruments.Piano;

namespace Tortarix.UI.Instruments.Generated;

/// <summary>
/// An Avalonia control that renders a generated <see cref="Pattern"/> as a
/// read-only piano roll. It reuses the same <see cref="PianoRollRenderer"/>
/// as the interactive piano roll, minus all editing.
/// </summary>
internal sealed class ReadOnlyPianoRoll : Control
{
    /// <summary>
    /// Builds a fixed view with guides on and scale focus off; the public properties only change
    /// which data is drawn.
    /// </summary>
    public ReadOnlyPianoRoll()
    {
        _renderer = new Instruments.Piano.PianoRollRenderer
        {
            ShowGuides = true,
            ScaleFocusMode = false
        };
        _viewport = new PianoRollViewport();
        _interaction = new PianoRollInteraction();
        // Defaults show 36 keys from MIDI 48, so the lowest row is C3 and the top row is B5 (48 +
        // 35 = 83).
        _lowMidi = 48;
        _keyCount = 36;
        ClipToBounds = true;

        // Repaints on palette changes, because brushes are parsed from palette strings at each
        // render.
        KiwiPalette.ThemeChanged += InvalidateVisual;
    }

    private readonly PianoRollRenderer _renderer = null!;
    private readonly PianoRollViewport _viewport = null!;
    private readonly PianoRollInteraction _interaction = null!;
    private Pattern? _pattern;
    private long _lengthTicks;
    private MusicalKey? _key;
    private int _lowMidi;
    private int _keyCount;
    private long _playbackCursorTick = -1;

    /// <summary>Row height ceiling; a taller grid does not get fatter rows
    /// beyond this.</summary>
    private const double MaxRowHeight = 24.0;

    public Pattern? Pattern { get => _pattern; set => SetField(ref _pattern, value); }
    public long LengthTicks { get => _lengthTicks; set => SetField(ref _lengthTicks, value); }
    public MusicalKey? Key { get => _key; set => SetField(ref _key, value); }
    public int LowMidi { get => _lowMidi; set => SetField(ref _lowMidi, value); }
    public int KeyCount { get => _keyCount; set => SetField(ref _keyCount, value); }

    /// <summary>The playback cursor position in ticks; a negative value
    /// hides the cursor.</summary>
    public long PlaybackCursorTick { get => _playbackCursorTick; set => SetField(ref _playbackCursorTick, value); }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // A zero-sized control has nothing to draw, and returning here keeps the divisions below
        // off an empty area.
        if (size.Width <= 0 || size.Height <= 0)
            return;

        _viewport.LowestMidi = _lowMidi;
        // At least one row, so the row-height division never divides by zero.
        _viewport.KeyCount = Math.Max(1, _keyCount);
        // Rows share the height up to the ceiling, e.g. 300 px over 36 keys gives about 8.3 px
        // rows, while 1200 px is capped at 24.
        _viewport.RowHeight = Math.Min(size.Height / _viewport.KeyCount, MaxRowHeight);
        // Centre the rows vertically when they are taller than the control.
        _viewport.ScrollX = 0;
        _viewport.ScrollY = Math.Max(0, (_viewport.ContentHeight - size.Height) / 2f);

        // The label font follows the row height; the gutter fits the widest
        // label at that size.
        double fontSize = Math.Clamp(
            _viewport.RowHeight * 0.5, 8, 13);
        // Example: a 20 px row gives a 10 pt label font; a 12 px row would give 6 and is raised to
        // the 8 pt floor.
        double gutter = LabelGutterWidth(fontSize);

        ctx.FillRectangle(Brush.Parse(KiwiPalette.Surface), new Rect(0, 0, gutter, size.Height));

        double noteAreaWidth = Math.Max(1, size.Width - gutter);
        // An empty or non-positive length still lays out one bar, so the tick width stays finite.
        long tickSpan = _lengthTicks > 0 ? _lengthTicks : SequencerClock.TicksPerBar;
        // Leaves 8 px at the right edge; e.g. an 808 px note area over 800 ticks gives 1 px per
        // tick.
        _viewport.TickWidth = (noteAreaWidth - 8) / tickSpan;

        // The renderer draws from x = 0, so it is shifted right past the label gutter.
        using (ctx.PushTransform(Matrix.CreateTranslation(gutter, 0)))
        {
            // Every negative cursor value is passed on as long.MinValue.
            long playbackCursor = _playbackCursorTick < 0 ? long.MinValue : _playbackCursorTick;
            _renderer.Render(ctx, new Size(noteAreaWidth, size.Height), _viewport,
                _pattern, tickSpan, null, tickSpan,
                _key, _interaction, default(OverlayRenderData), -1, 0, playbackCursor, null, 0, null);
        }

        // Labels are drawn after the notes so the gutter edge line sits on top.
        DrawRowLabels(ctx, size.Height, gutter, fontSize);
    }

    /// <summary>Note names down the gutter in one uniform color; a label
    /// taller than its row is skipped.</summary>
    private void DrawRowLabels(DrawingContext ctx, double height, double gutter, double fontSize)
    {
        double rowHeight = _viewport.RowHeight;
        var brush = Brush.Parse(KiwiPalette.SubText1);
        for (int row = 0; row < _viewport.KeyCount; row++)
        {
            // Row 0 is the highest pitch. With MIDI 48 and 36 keys, row 0 is 83 and row 35 is 48.
            int midi = _viewport.LowestMidi + (_viewport.KeyCount - 1 - row);
            double y = row * rowHeight - _viewport.ScrollY;
            // Rows lying wholly outside the control are skipped.
            if (y + rowHeight < 0 || y > height)
                continue;

            var text = new FormattedText(
                NoteName(midi),
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                fontSize,
                brush);
            if (text.Height > rowHeight)
                continue;

            double labelY = y + (rowHeight - text.Height) / 2;
            // Right-aligned with 6 px of padding before the gutter edge.
            ctx.DrawText(text, new Point(gutter - text.Width - 6, labelY));
        }

        ctx.DrawLine(new Pen(Brush.Parse(KiwiPalette.Overlay1)), new Point(gutter, 0), new Point(gutter, height));
    }

    /// <summary>Width of the widest note label at this font size, plus
    /// padding.</summary>
    private static double LabelGutterWidth(double fontSize)
    {
        // This sample label sets the gutter width, so every row's label uses the same width.
        var text = new FormattedText("C#-1", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Typeface.Default, fontSize, Brushes.Black);
        return text.Width + 12;
    }

    private static readonly string[] PitchNames = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    /// <summary>
    /// Octave numbering puts MIDI 60 at "C4": 60 % 12 = 0 gives C, and 60 / 12 - 1 = 4.
    /// </summary>
    private static string NoteName(int midi) => $"{PitchNames[midi % 12]}{midi / 12 - 1}";

    private void SetField<T>(ref T field, T value)
    {
        // No equality check, so every assignment repaints, even the same value.
        field = value;
        InvalidateVisual();
    }
}
