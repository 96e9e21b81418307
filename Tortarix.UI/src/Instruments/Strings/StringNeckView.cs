/*
 * Draws the open strings as horizontal lines, lights a fading dot on the string each triggered
 * note is assigned to, and shows the direction glyph of the stroke under the playhead.
 * SetActiveNotes writes the per-string note and opacity arrays. Each call fades every string, then
 * sends each MIDI note through FindBestString and sets that string back to full opacity. Render
 * reads those arrays with OpenStrings and StringLabels, and uses PlayheadTick through
 * GetCurrentStroke to pick the stroke. Brushes are static and rebuilt when the theme cache
 * generation changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using Tortarix.Sequencer.BowedStrings;
using Tortarix.Theory.Core;

using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Strings;

/// <summary>
/// Horizontal string neck view showing open strings with active note and bow direction.
/// 4 horizontal lines from low (top) to high (bottom) pitch.
/// Active notes appear as markers. Bow direction arrow at the right.
/// </summary>
internal sealed class StringNeckView : Control
{
    private const double ViewHeight = 80;
    private const double StringSpacing = 18;
    private const double LabelWidth = 30;
    private const double DotRadius = 5;
    private const float DecayRate = 0.015f;
    /// <summary>
    /// This is both the fade floor and the hidden state: a string at exactly this opacity shows no
    /// dot.
    /// </summary>
    private const float MinOpacity = 0.18f;

    /// <summary>
    /// The initializer fills the backing field without running the setter, so the two arrays need
    /// their own four-entry defaults. Assigning a new array resets every string to no note at the
    /// minimum opacity.
    /// </summary>
    public int[] OpenStrings
    {
        get;
        // The per-string note and fade arrays follow the string count.
        set
        {
            field = value;
            _stringNotes = [.. value.Select(_ => -1)];
            _stringOpacities = [.. value.Select(_ => MinOpacity)];
        }
    } = [55, 62, 69, 76]; // G3 D4 A4 E5
    /// <summary>
    /// Labels are separate from OpenStrings; Render draws only as many strings as the shorter array
    /// has.
    /// </summary>
    public string[] StringLabels { get; set; } = ["G", "D", "A", "E"];
    public BowedStringsPattern? Pattern { get; set; }

    /// <summary>
    /// There is no getter. Setting the value keeps it for the bow arrow and requests a repaint.
    /// </summary>
    public long PlayheadTick
    {
        set { _playheadTick = value; InvalidateVisual(); }
    }

    private long _playheadTick;

    private static ISolidColorBrush? _bgBrush;
    private static ISolidColorBrush? _stringBrush;
    private static ISolidColorBrush? _labelBrush;
    private static ISolidColorBrush? _activeBrush;
    private static ISolidColorBrush? _directionBrush;
    private static IPen? _stringPen;
    private static int _gen = -1;

    /// <summary>
    /// These arrays hold one entry per open string; setting OpenStrings sizes them anew.
    /// </summary>
    private int[] _stringNotes = [-1, -1, -1, -1]; // per-string
    private float[] _stringOpacities = [MinOpacity, MinOpacity, MinOpacity, MinOpacity];

    public StringNeckView()
    {
        Height = ViewHeight;
        ClipToBounds = true;
        KiwiPalette.ThemeChanged += () => InvalidateVisual();
    }

    public override void Render(DrawingContext dc)
    {
        EnsureBrushes();
        Rect bounds = Bounds;

        dc.DrawRectangle(_bgBrush!, null, new Rect(bounds.Size));

        int strings = Math.Min(OpenStrings.Length, StringLabels.Length);
        double totalHeight = (strings - 1) * StringSpacing;
        // Centres the strings vertically: four strings span 3 × 18 = 54 px, so at height 80 the
        // lines fall at y 13, 31, 49 and 67.
        double startY = (bounds.Height - totalHeight) / 2;

        for (int s = 0; s < strings; s++)
        {
            double y = startY + s * StringSpacing;

            dc.DrawLine(_stringPen!,
                new Point(LabelWidth, y),
                new Point(bounds.Width - 40, y));

            FormattedText label = new(StringLabels[s],
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                13, _labelBrush!);
            dc.DrawText(label, new Point(8, y - 6));

            // A dot shows only while the string's opacity is above the floor.
            if (_stringNotes[s] >= 0 && _stringOpacities[s] > MinOpacity)
            {
                int midi = _stringNotes[s];
                int baseMidi = OpenStrings[s];
                int semitones = midi - baseMidi;
                if (semitones >= 0)
                {
                    double noteX = bounds.Width - LabelWidth - 50;
                    // Up to 24 semitones above the open string are spread across the line. For
                    // example, at width 400 the span is 320 px, so 5 semitones land at 30 + 5/24 ×
                    // 320 ≈ 96.7.
                    double posX = LabelWidth + Math.Clamp((double)semitones / 24, 0, 1) * noteX;

                    // A new brush per dot carries the fade opacity, leaving the shared brush
                    // unchanged.
                    var noteBrush = new SolidColorBrush(_activeBrush!.Color, _stringOpacities[s]);
                    dc.DrawEllipse(noteBrush, null, new Point(posX, y), DotRadius, DotRadius);

                    // The note name appears only on a fresh dot; after 8 decay steps from 1.0 the
                    // opacity is 0.52 and the name is hidden.
                    if (_stringOpacities[s] > 0.55f)
                    {
                        FormattedText noteName = new(
                            Note.NameFromMidi(midi),
                            System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight,
                            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                            7, _labelBrush!);
                        dc.DrawText(noteName, new Point(posX - 6, y - 4));
                    }
                }
            }
        }

        if (Pattern is not null)
        {
            BowStroke? stroke = GetCurrentStroke();
            if (stroke is not null)
            {
                FormattedText arrow = new(
                    stroke.Direction == BowDirection.DownBow ? "∏" : "V",
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                    15, _directionBrush!);
                // The glyph sits near the right end of the strings, vertically centred.
                dc.DrawText(arrow, new Point(bounds.Width - LabelWidth, bounds.Height / 2 - 8));
            }
        }
    }

    /// <summary>Called when new notes are triggered — light up their strings.</summary>
    public void SetActiveNotes(IReadOnlyList<int>? midiNotes)
    {
        // Decay all strings
        for (int i = 0; i < _stringOpacities.Length; i++)
            _stringOpacities[i] = Math.Max(MinOpacity, _stringOpacities[i] - 0.06f);

        // The decay runs on every call, including a null one, and lowers each string by 0.06 down
        // to the floor. A string lit at 1.0 loses its dot after 14 calls without a new note.
        if (midiNotes == null)
        {
            InvalidateVisual();
            return;
        }

        // Assign new notes to their best string
        foreach (int midi in midiNotes)
        {
            // Notes below the lowest open string get -1 and are dropped; when two notes map to the
            // same string, the later one wins.
            int best = FindBestString(midi);
            if (best >= 0)
            {
                _stringOpacities[best] = 1.0f;
                _stringNotes[best] = midi;
            }
        }

        InvalidateVisual();
    }

    private static void EnsureBrushes()
    {
        if (_gen == ThemeBrushCache.Generation) return;
        _gen = ThemeBrushCache.Generation;
        _bgBrush = KiwiStyle.MakeBrush(KiwiPalette.Crust);
        _stringBrush = KiwiStyle.MakeBrush(KiwiPalette.Overlay1);
        _labelBrush = KiwiStyle.MakeBrush(KiwiPalette.SubText0);
        _activeBrush = KiwiStyle.MakeBrush(KiwiPalette.Primary);
        _directionBrush = KiwiStyle.MakeBrush(KiwiPalette.SubText0);
        _stringPen = KiwiStyle.MakePen(KiwiPalette.Overlay1, 1);
    }

    /// <summary>
    /// Picks the string whose open pitch is closest at or below the note; on a tie the lower index
    /// stays. For example, 60 skips D at 62 and lands on G at 55 (5 semitones), and 64 goes to D
    /// (2).
    /// </summary>
    private int FindBestString(int midi)
    {
        int best = -1;
        int bestDist = int.MaxValue;
        for (int s = 0; s < OpenStrings.Length; s++)
        {
            if (midi < OpenStrings[s]) continue;
            int dist = midi - OpenStrings[s];
            if (dist < bestDist) { bestDist = dist; best = s; }
        }
        return best;
    }

    private BowStroke? GetCurrentStroke()
    {
        // The end tick is not checked, so the last stroke to start stays current after it ends.
        if (Pattern is null || Pattern.Strokes.Count == 0) return null;
        // The stroke at the playhead: the latest one to have started by then, none before the
        // first.
        return Pattern.Strokes.Where(s => s.StartTick <= _playheadTick).MaxBy(s => s.StartTick);
    }
}
