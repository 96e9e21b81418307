/*
 * Draws and edits a horizontal chord lane whose x positions come from a shared TickScale, shifted
 * right past a fixed-width label column. Rendering reads slots, key, selection, hover and playhead
 * from the view model, while every edit (add, update, remove, fix, whole progression) is handed to
 * HarmonicChordStripService, and any view-model change triggers a repaint. Pointer input is routed
 * by position: the label column holds a progression menu icon and a preview play icon, and the
 * lane lets the user drag a beat-snapped playback cursor, right-click for a context menu, or click
 * a cell or empty beat to open a chord picker flyout. The icon hit rectangles are written during
 * painting and read on press, so icon clicks depend on an earlier paint. Brushes and pens come
 * from OnThemeChanged, and the draw methods require it to have run first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Tortarix.Catalog.Patterns;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Instruments.Piano;
using Tortarix.UI.Instruments.Shared.ComposeTools;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Paints the song's harmonic DNA as a compact label plus a track-area strip lockstepped to the
/// bar ruler: the label column carries the harmony controls; the strip holds chord cells above
/// absolute beat lines and a grabbable playback cursor. Chord cells are displayed in Roman
/// numerals relative to the project key; clicking a cell shows a popup chord picker.
/// </summary>
internal sealed class HarmonicChordStrip : KiwiControl<HarmonicChordStripViewModel>
{
    /// <summary>
    /// Fixed control height; HitTestChordCell also uses it as the lower limit of a hit.
    /// </summary>
    private const double StripHeight = 40;
    /// <summary>
    /// Inset on every side of a cell rectangle, so two touching slots show a 4-pixel gap: one ends
    /// at endX - 2 and the next starts at endX + 2.
    /// </summary>
    private const double CellPadding = 2;
    /// <summary>
    /// Pixels on either side of the cursor line within which the pointer counts as on the cursor,
    /// both for the grab hint and for starting a drag.
    /// </summary>
    private const double CursorHitWidth = 6;
    /// <summary>
    /// Width of the label column; tick↔x conversion adds or subtracts it, so lane content starts at
    /// this x.
    /// </summary>
    private static readonly double LabelWidth = 76;

    private readonly EditorServices _editorServices;
    private readonly PatternStore _patternStore;
    private readonly ProjectService _projectService;
    private readonly HarmonicChordStripService _service;

    private IBrush? _bgBrush;
    private IPen? _borderPen;
    private IBrush? _cellBrush;
    private IBrush? _cellHoverBrush;
    private IBrush? _cellSelectedBrush;
    /// <summary>
    /// Set by a left press on the cursor line and cleared on release; while set, pointer moves
    /// reposition the cursor instead of hover-testing cells.
    /// </summary>
    private bool _draggingCursor;
    /// <summary>
    /// Duration given to chords placed from the picker. It starts at one bar, takes an edited
    /// slot's duration when the picker opens on that slot, and otherwise keeps the last duration
    /// chosen across openings.
    /// </summary>
    private long _pickerDuration = SequencerClock.TicksPerBar;
    private IPen? _gridPen;
    private IBrush? _labelBgBrush;
    /// <summary>
    /// Kept in a field, like the borrowed toggle below, so the picker reopens with the last
    /// complexity chosen.
    /// </summary>
    private ChordComplexity _pickerComplexity;
    private bool _pickerShowBorrowed;

    // ── Cursor / drag state ───────────────────────────────────────────────

    private long _playbackCursorTick;
    private IPen? _playheadPen;
    /// <summary>
    /// Play icon hit rectangle, recomputed by DrawLabel on each paint and tested by
    /// OnPointerPressed.
    /// </summary>
    private Rect _playIconRect;
    private IBrush? _presetIconBrush;
    /// <summary>
    /// Progression menu icon hit rectangle, kept the same way as the play icon's.
    /// </summary>
    private Rect _presetIconRect;

    // ── Brushes ──────────────────────────────────────────────────────────
    private IBrush? _textBrush;
    private IBrush? _textDimBrush;

    // ── Constructor ──────────────────────────────────────────────────────────

    public HarmonicChordStrip(
        HarmonicChordStripService service, PatternStore patternStore,
        ProjectService projectService, CompositionService compositionService, EditorServices editorServices)
        : base(new HarmonicChordStripViewModel(compositionService, service))
    {
        _editorServices = editorServices;
        _service = service;
        _patternStore = patternStore;
        _projectService = projectService;

        Height = StripHeight;
        MinHeight = StripHeight;
        // Clipping keeps the lane's cells, text and lines from painting outside the strip.
        ClipToBounds = true;
        // Focus is required for Delete and Backspace to reach OnKeyDown.
        Focusable = true;
        ToolTip.SetTip(this, "Your song’s harmonic DNA — set the chords here and every track will follow along");
    }

    /// <summary>Tick the playback cursor is drawn at; chord preview starts from here.</summary>
    public long PlaybackCursorTick
    {
        get => _playbackCursorTick;
        set
        {
            // An unchanged value returns early, so dragging inside one beat doesn't repaint on
            // every pointer move.
            if (_playbackCursorTick == value) return;
            _playbackCursorTick = value;
            InvalidateVisual();
        }
    }

    /// <summary>Tick↔x mapping shared with the editor ruler.</summary>
    public TickScale? Scale { get; set; }

    /// <summary>Octave used when previewing and placing chords.</summary>
    internal int CurrentOctave { get; set; } = 4;

    // ── Drawing ──────────────────────────────────────────────────────────

    protected override void Draw(DrawingContext dc)
    {
        var bounds = Bounds;

        // The whole control gets the background first; the label column is then painted over its
        // left part.
        dc.DrawRectangle(_bgBrush!, null, new Rect(bounds.Size));

        DrawLabel(dc, bounds);

        // The label is painted even without a scale or with an empty section; only lane content
        // needs a tick mapping and a positive section length.
        if (Scale is null || VM.SectionLengthTicks <= 0) return;

        // Lane drawing is clipped to the area right of the label column, so cells and lines
        // scrolled leftward never cover the label.
        using (dc.PushClip(new Rect(
                   LabelWidth,
                   0,
                   bounds.Width - LabelWidth,
                   bounds.Height)))
        {
            // Grid lines go first so cells paint over them; the cursor and playhead come last so
            // they stay visible above cells.
            DrawBeatGrid(dc, bounds);

            if (VM.Slots.Count == 0)
                DrawPlaceholder(dc, bounds);
            else
                DrawChordCells(dc, bounds);

            DrawPlaybackCursor(dc, bounds);

            // A negative playhead tick skips the playhead line.
            if (VM.PlayheadTick >= 0)
                DrawPlayhead(dc, bounds);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Delete or Key.Back)
        {
            // The bound check rejects a selection index left over after the slot list shrank, so
            // the indexer is never read past the end.
            if (VM.SelectedIndex is { } idx && idx < VM.Slots.Count)
            {
                _service.RemoveChordInSection(VM.Slots[idx]);
                // The selection is cleared because the removed index would otherwise point at a
                // different chord or past the end.
                VM.SelectedIndex = null;
                e.Handled = true;
            }
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);

        VM.HoveredIndex = null;

        // While dragging, the resize cursor is kept even if the pointer leaves the control.
        if (!_draggingCursor)
            Cursor = Avalonia.Input.Cursor.Default;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (Scale is null) return;

        var pos = e.GetPosition(this);

        if (_draggingCursor)
        {
            // Dragging snaps down to the start of the beat under the pointer and clamps at zero.
            // With 480 ticks per beat, tick 1000 gives 960; tick -1000 truncates to -960 and
            // Math.Max lifts it to 0.
            var snapped = Math.Max(0, SnapToBeat(XToTick(pos.X)));
            PlaybackCursorTick = snapped;
            e.Handled = true;
            return;
        }

        // Cursor grab hint when hovering over the cursor line.
        var x = TickToX(_playbackCursorTick);

        // The pos.X > LabelWidth test keeps the grab hint off inside the label column even when
        // the cursor line sits close to its edge.
        if (pos.X > LabelWidth && Math.Abs(pos.X - x) <= CursorHitWidth)
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.SizeWestEast);
        else
            Cursor = Avalonia.Input.Cursor.Default;

        // Chord cell hover highlight.
        var hitIndex = HitTestChordCell(pos);
        // A miss (-1) becomes null so the view model holds no hover index.
        var hoverIdx = hitIndex >= 0 ? (int?)hitIndex : null;

        // Only a changed index is written, so moving within one cell leaves the view model
        // untouched.
        if (VM.HoveredIndex != hoverIdx)
            VM.HoveredIndex = hoverIdx;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (Scale is null) return;

        var pos = e.GetPosition(this);
        var props = e.GetCurrentPoint(this).Properties;

        // Label column: progression menu + playback preview buttons.
        if (pos.X < LabelWidth)
        {
            if (_presetIconRect.Contains(pos))
            {
                ShowProgressionPicker();
                return;
            }

            if (_playIconRect.Contains(pos))
            {
                var player = _editorServices.ChordPreview;
                // The play icon toggles: while a preview plays it stops it, otherwise it starts a
                // new one.
                if (player.IsPreviewPlaying)
                {
                    player.StopPreview();
                }
                else if (VM.Slots.Count > 0)
                {
                    var fromTick = _playbackCursorTick;
                    // Only slots whose end lies after the cursor are previewed, so a chord still
                    // sounding at the cursor is included. With the cursor at 960, a slot 0–1920
                    // stays and a slot 0–960 is dropped.
                    var remaining = VM.Slots.Where(s => s.EndTick > fromTick).ToList();
                    if (remaining.Count > 0)
                        player.PreviewProgression(remaining, CurrentOctave);
                }
            }

            return;
        }

        // Left-button on cursor line: start drag.
        if (props.IsLeftButtonPressed)
        {
            // A left press within CursorHitWidth of the cursor line starts a drag and returns, so
            // it doesn't also open the picker on the cell beneath.
            var x = TickToX(_playbackCursorTick);

            if (Math.Abs(pos.X - x) <= CursorHitWidth)
            {
                _draggingCursor = true;
                Cursor = new Avalonia.Input.Cursor(StandardCursorType.SizeWestEast);
                e.Handled = true;
                return;
            }
        }

        // Right-click → context menu.
        if (props.IsRightButtonPressed)
        {
            // A right press opens the context menu and skips the picker logic below.
            ShowContextMenu(pos);
            return;
        }

        // Click on a chord cell → show chord picker.
        var slotIdx = HitTestChordCell(pos);

        if (slotIdx >= 0)
        {
            // Clicking a cell opens the picker at that slot's start with its index, so a chosen
            // chord replaces it.
            ShowChordPicker(VM.Slots[slotIdx].StartTick, slotIdx);
        }
        else
        {
            // Empty beat → add new chord.
            var beatTick = XToTick(pos.X);

            // Presses before tick 0 or past the section end do nothing; inside, the picker opens
            // at the start of the beat under the pointer with no index, so a chosen chord is
            // added.
            if (beatTick >= 0 && beatTick < VM.SectionLengthTicks)
                ShowChordPicker(SnapToBeat(beatTick), null);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_draggingCursor)
        {
            // The cursor tick was already updated during the moves, so release only ends the drag
            // and restores the pointer.
            _draggingCursor = false;
            Cursor = Avalonia.Input.Cursor.Default;
            e.Handled = true;
        }
    }

    protected override void OnThemeChanged()
    {
        // Every brush and pen that the draw methods dereference with ! is built here.
        _bgBrush = KiwiStyle.MakeBrush("#0B1408", 204);
        _labelBgBrush = KiwiStyle.MakeBrush(KiwiPalette.Base);
        _cellBrush = KiwiStyle.MakeBrush(KiwiPalette.Base, 180);
        _cellHoverBrush = KiwiStyle.MakeBrush(KiwiPalette.Base, 220);
        _cellSelectedBrush = KiwiStyle.MakeBrush(KiwiPalette.Good, 100);
        _textBrush = KiwiStyle.MakeBrush(KiwiPalette.Text);
        _textDimBrush = KiwiStyle.MakeBrush(KiwiPalette.SubText0);
        _presetIconBrush = KiwiStyle.MakeBrush(KiwiPalette.Text);
        _gridPen = KiwiStyle.MakePen(KiwiPalette.Fretboard);
        _borderPen = KiwiStyle.MakePen(KiwiPalette.Fretboard);
        _playheadPen = KiwiStyle.MakePen(KiwiPalette.Poor, 2);
    }

    /// <summary>
    /// Any view-model property change repaints the whole control.
    /// </summary>
    protected override void OnViewModelChanged(string? propertyName) =>
        InvalidateVisual();

    /// <summary>Closes the chord selector popup and clears the selection.</summary>
    internal void CloseSelector()
    {
        // Hides whichever flyout is attached, since both the chord picker and the progression menu
        // attach to this control.
        FlyoutBase.GetAttachedFlyout(this)?.Hide();
        VM.SelectedIndex = null;
    }

    // ── Private drawing ──────────────────────────────────────────────────

    private void DrawBeatGrid(DrawingContext dc, Rect bounds)
    {
        var beatTicks = SequencerClock.TicksPerBeat;
        // The visible tick window runs from the lane's left edge to the control's right edge,
        // clamped to the section. If the left edge maps to tick 1000 with 480 ticks per beat,
        // beat0 is 2 and the first line at 960 falls left of LabelWidth and is skipped by the x
        // test.
        var startTick = Math.Max(0, XToTick(LabelWidth));
        var endTick = Math.Min(VM.SectionLengthTicks, XToTick(bounds.Width));
        var beat0 = startTick / beatTicks;

        // The loop uses <= so a line is drawn at the section end when that falls on a beat.
        for (var beat = beat0; beat * beatTicks <= endTick; beat++)
        {
            var x = TickToX(beat * beatTicks);

            if (x < LabelWidth || x > bounds.Width) continue;

            dc.DrawLine(_gridPen!, new Point(x, 0), new Point(x, bounds.Height));
        }
    }

    private void DrawChordCells(DrawingContext dc, Rect bounds)
    {
        var slots = VM.Slots;

        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            var startX = TickToX(slot.StartTick);
            var endX = TickToX(slot.EndTick);

            // A cell starting left of the visible lane is cut at the label edge; cells wholly left
            // or wholly right of the lane are skipped.
            startX = Math.Max(startX, LabelWidth);

            if (endX < LabelWidth || startX > bounds.Width) continue;

            // The width is clamped to zero so a cell narrower than its padding gets no negative
            // size.
            var rect = new Rect(
                startX + CellPadding,
                CellPadding,
                Math.Max(0, endX - startX - CellPadding * 2),
                bounds.Height - CellPadding * 2);

            // Cell background.
            var isSelected = i == VM.SelectedIndex;
            var isHovered = i == VM.HoveredIndex;
            // Selection outranks hover when both point at the same cell.
            var brush = isSelected ? _cellSelectedBrush! :
                isHovered ? _cellHoverBrush! :
                _cellBrush!;

            dc.DrawRectangle(brush, _borderPen, rect, 6, 6);

            // Roman numeral relative to project key, plus spelled chord name.
            var roman = ChordFormatting.GetRomanNumeral(slot.Chord, VM.Key);
            var name = ChordFormatting.FormatChordName(slot.Chord);
            // GetRomanNumeral may return null, in which case only the chord name is shown;
            // otherwise two spaces separate numeral and name.
            var label = roman is not null ? $"{roman}  {name}" : name;
            var text = Text(label, 13, _textBrush!, bold: true);

            // Text that doesn't fit with 4 pixels to spare on each side is left out entirely
            // rather than truncated.
            if (text.Width < rect.Width - 8)
            {
                var tx = rect.X + (rect.Width - text.Width) / 2;
                var ty = rect.Y + (rect.Height - text.Height) / 2;

                dc.DrawText(text, new Point(tx, ty));
            }
        }
    }

    private void DrawLabel(DrawingContext dc, Rect bounds)
    {
        // Label background.
        var labelRect = new Rect(0, 0, LabelWidth, bounds.Height);

        dc.DrawRectangle(_labelBgBrush!, null, labelRect);

        // Title.
        var title = Text("Harmony", 11, _textDimBrush!);
        var tx = (LabelWidth - title.Width) / 2;

        dc.DrawText(title, new Point(tx, 4));

        // Both icons share one row 16 pixels above the bottom, which is y = 24 at the 40-pixel
        // strip height.
        var iconY = bounds.Height - 16;

        // Progression menu icon.
        const double menuX = 6, menuSize = 14, gap = 5;

        // The hit rectangle pads the icon by 3 pixels: x from 3 to 23 and y from iconY - 3 to
        // iconY + 13, covering bars drawn at iconY, iconY + 5 and iconY + 10.
        _presetIconRect = new Rect(menuX - 3, iconY - 3, menuSize + 6, gap * 2 + 6);

        var menuPen = new Avalonia.Media.Pen(_presetIconBrush!, 2);

        for (var i = 0; i < 3; i++)
        {
            var mY = iconY + i * gap;
            dc.DrawLine(menuPen, new Point(menuX, mY), new Point(menuX + menuSize, mY));
        }

        // Play/preview button.
        const double playS = 8;
        // The play icon sits 6 pixels inside the label's right edge: 76 - 8 - 6 = 62, giving a hit
        // rectangle from x 59 to 73.
        var playX = LabelWidth - playS - 6;
        var playY = iconY;

        _playIconRect = new Rect(playX - 3, playY - 3, playS + 6, playS + 6);

        // A right-pointing triangle: vertical left side, apex at mid-height of the 8-pixel icon.
        var geo = new Avalonia.Media.StreamGeometry();

        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(playX, playY), true);
            ctx.LineTo(new Point(playX, playY + playS), true);
            ctx.LineTo(new Point(playX + playS, playY + playS / 2), true);
            ctx.EndFigure(true);
        }

        dc.DrawGeometry(_textDimBrush, null, geo);
    }

    private void DrawPlaceholder(DrawingContext dc, Rect bounds)
    {
        var text = Text("Song harmony — open the ≡ menu to generate a progression, or click a beat to add a chord.", 13, _textDimBrush!);
        var cellWidth = bounds.Width - LabelWidth;
        // The placeholder is centred over the lane; when it is wider than the lane, the clip set
        // in Draw cuts it at both ends.
        var x = LabelWidth + (cellWidth - text.Width) / 2;
        var y = (bounds.Height - text.Height) / 2;

        dc.DrawText(text, new Point(x, y));
    }

    private void DrawPlaybackCursor(DrawingContext dc, Rect bounds)
    {
        var x = TickToX(_playbackCursorTick);

        // The cursor is omitted when scrolled out of the lane.
        if (x < LabelWidth || x > bounds.Width) return;

        KiwiStyle.DrawPlaybackCursor(dc, x, bounds.Height);
    }

    private void DrawPlayhead(DrawingContext dc, Rect bounds)
    {
        var x = TickToX(VM.PlayheadTick);

        if (x < LabelWidth || x > bounds.Width) return;

        dc.DrawLine(_playheadPen!, new Point(x, 0), new Point(x, bounds.Height));
    }

    // ── Private: hit testing ─────────────────────────────────────────────

    private int HitTestChordCell(Point pos)
    {
        // Presses in the label column or without a scale report a miss (-1).
        if (Scale is null || pos.X < LabelWidth)
            return -1;

        var slots = VM.Slots;

        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            var startX = TickToX(slot.StartTick);
            var endX = TickToX(slot.EndTick);

            // Both ends are inclusive and the first match is returned, so a point exactly on the
            // border of two touching slots hits the earlier slot in list order.
            if (pos.X >= startX && pos.X <= endX && pos.Y < StripHeight)
                return i;
        }

        return -1;
    }

    // ── Private: context menu ────────────────────────────────────────────

    /// <summary>
    /// Shows the chord picker flyout anchored to this strip: a row of diatonic (or borrowed)
    /// chords as cards with the roman numeral above the chord name, a complexity row and a
    /// duration row.
    /// </summary>
    private void ShowChordPicker(long beatTick, int? existingSlotIndex)
    {
        // Highlights the cell being edited; for a new chord the index is null and no cell is
        // highlighted.
        VM.SelectedIndex = existingSlotIndex;
        InvalidateVisual();

        var key = VM.Key;
        // Ratings are fetched once per opening and later looked up by chord root; a null result is
        // handled in MakeChordCell.
        var ratings = _service.GetChordRatings(existingSlotIndex, beatTick);
        // The index is checked again because the slot list may have changed since the press.
        if (existingSlotIndex.HasValue && existingSlotIndex.Value < VM.Slots.Count)
            _pickerDuration = VM.Slots[existingSlotIndex.Value].DurationTicks;

        // Declared before the click lambdas that hide it and assigned near the end, so clicks made
        // after opening see the created flyout.
        Flyout? flyout = null;

        // ── Duration + complexity row ────────────────────────────────
        var durationOptions = new (string Label, long Ticks)[]
        {
            ("½ bar", SequencerClock.TicksPerBar / 2),
            ("1 bar", SequencerClock.TicksPerBar),
            ("2 bars", SequencerClock.TicksPerBar * 2)
        };

        var durationRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var durationLabel = new TextBlock
        {
            Text = "Duration:",
            FontSize = 11,
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.SubText0)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        durationRow.Children.Add(durationLabel);

        // These two backgrounds are shared by the duration, complexity and borrowed buttons to
        // mark the active choice.
        var activeBg = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Good), 0.3);
        var inactiveBg = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Base));

        var durationButtons = new List<Button>();
        foreach (var (label, ticks) in durationOptions)
        {
            var capturedTicks = ticks;
            var dBtn = new Button
            {
                Content = label,
                FontSize = 11,
                MinWidth = 48,
                Padding = new Thickness(6, 2),
                Background = ticks == _pickerDuration ? activeBg : inactiveBg,
                Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Text)),
                CornerRadius = new CornerRadius(8)
            };
            // A duration click only stores the value and moves the highlight; nothing changes in
            // the song until a chord card is clicked.
            dBtn.Click += (_, _) =>
            {
                _pickerDuration = capturedTicks;
                foreach (var b in durationButtons) b.Background = inactiveBg;
                dBtn.Background = activeBg;
            };
            durationButtons.Add(dBtn);
            durationRow.Children.Add(dBtn);
        }

        // Info icon with tooltip explaining harmonic rhythm
        var infoIcon = new TextBlock
        {
            Text = "ⓘ",
            FontSize = 15,
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#5b9bd5")),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        };
        ToolTip.SetTip(infoIcon,
            "Harmonic rhythm — how long each chord lasts.\n" +
            "½ bar: fast changes, adds energy (jazz, funk)\n" +
            "1 bar: standard pace, works for most songs\n" +
            "2 bars: slow changes, feels spacious (ballads, ambient)");
        durationRow.Children.Add(infoIcon);

        // ── Chord row (diatonic chords with Roman numerals) ──────────────────

        var chordRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };

        // Rebuilds the chord cards from scratch, clearing the previous ones; called at start and
        // after each complexity or borrowed change.
        void BuildChordRow()
        {
            chordRow.Children.Clear();

            // Borrowed mode lists key.BorrowedChords with their own degree and accidental and dims
            // the cards; otherwise diatonic chords are numbered by position.
            if (_pickerShowBorrowed)
            {
                // Borrowed chords available for this key.
                var borrowedChords = key.BorrowedChords(_pickerComplexity);

                if (borrowedChords.Length == 0)
                {
                    chordRow.Children.Add(new TextBlock
                    {
                        Text = "No borrowed chords available for this key",
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.SubText0)),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(4, 0, 0, 0)
                    });

                    return;
                }

                foreach (var (chord, degree, accidental) in borrowedChords)
                {
                    var roman = ChordFormatting.FormatRomanNumeral(degree, chord.Quality, accidental);
                    var name = ChordFormatting.FormatChordName(chord);

                    chordRow.Children.Add(MakeChordCell(chord, roman, name, dim: true));
                }

                return;
            }

            {
                var degreeChords = key.DiatonicChords(_pickerComplexity);

                // Position i gives degree i + 1, so the first diatonic chord is numbered as degree
                // 1.
                for (var i = 0; i < degreeChords.Length; i++)
                {
                    var chord = degreeChords[i];
                    var roman = ChordFormatting.FormatRomanNumeral(i + 1, chord.Quality);
                    var name = ChordFormatting.FormatChordName(chord);

                    chordRow.Children.Add(MakeChordCell(chord, roman, name, dim: false));
                }
            }
        }

        Button MakeChordCell(Chord chord, string roman, string name, bool dim)
        {
            // Rating-coloured border: green = Good, yellow = Neutral, grey = Poor
            var rating = ratings?.GetValueOrDefault(chord.Root, SuggestionRating.Neutral) ??
                         SuggestionRating.Neutral;
            var borderColor = rating switch
            {
                SuggestionRating.Good => KiwiPalette.Good,
                SuggestionRating.Neutral => KiwiPalette.Neutral,
                _ => KiwiPalette.Fretboard
            };

            var panel = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(new TextBlock
            {
                Text = roman,
                FontWeight = FontWeight.Bold,
                FontSize = 13,
                Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Text)),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 11,
                Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.SubText0)),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            var btn = new Button();
            btn.MinWidth = 56;
            btn.Padding = new Thickness(4, 4);
            btn.Background = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Base));
            btn.BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse(borderColor));
            btn.BorderThickness = new Thickness(2);
            btn.CornerRadius = new CornerRadius(8);
            // Borrowed cards are shown at 85% opacity.
            btn.Opacity = dim ? 0.85 : 1.0;
            btn.Content = panel;
            var capturedChord = chord;
            btn.Click += (_, _) =>
            {
                var oct = CurrentOctave;

                // Editing keeps the slot's start tick and replaces chord and duration. If the
                // index no longer exists, the chord is added at the picker's tick instead, which
                // for an edit is the slot's former start.
                if (existingSlotIndex.HasValue && existingSlotIndex.Value < VM.Slots.Count)
                {
                    var slot = VM.Slots[existingSlotIndex.Value];

                    _service.UpdateChordInSection(slot, new HarmonicSlot(capturedChord, slot.StartTick,
                        _pickerDuration), oct);
                }
                else
                {
                    _service.AddChordInSection(new HarmonicSlot(capturedChord, beatTick, _pickerDuration), oct);
                }

                // Selection is cleared before hiding; the Closed handler clears it again and
                // repaints.
                VM.SelectedIndex = null;
                flyout?.Hide();
            };

            return btn;
        }

        // The first build uses the complexity and borrowed settings left from earlier openings.
        BuildChordRow();

        // ── Complexity filter row (mirrors durationRow pattern) ──────

        var complexityOptions = new (string Label, ChordComplexity Value)[]
        {
            ("Triads", ChordComplexity.Triads),
            ("7ths", ChordComplexity.Sevenths),
            ("9ths", ChordComplexity.Ninths)
        };

        var complexityRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var complexityButtons = new List<Button>();

        foreach (var (label, value) in complexityOptions)
        {
            var capturedValue = value;
            var cBtn = new Button
            {
                Content = label,
                FontSize = 11,
                MinWidth = 48,
                Padding = new Thickness(6, 2),
                Background = value == _pickerComplexity ? activeBg : inactiveBg,
                Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Text)),
                CornerRadius = new CornerRadius(8)
            };
            // A complexity click stores the value, moves the highlight and rebuilds the cards; the
            // ratings fetched at opening are reused.
            cBtn.Click += (_, _) =>
            {
                _pickerComplexity = capturedValue;

                foreach (var b in complexityButtons) b.Background = inactiveBg;

                cBtn.Background = activeBg;
                BuildChordRow();
            };
            complexityButtons.Add(cBtn);
            complexityRow.Children.Add(cBtn);
        }

        var borrowedToggle = new Button
        {
            Content = "Borrowed",
            FontSize = 11,
            MinWidth = 72,
            Padding = new Thickness(6, 2),
            Background = _pickerShowBorrowed ? activeBg : inactiveBg,
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Text)),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(12, 0, 0, 0)
        };
        ToolTip.SetTip(borrowedToggle,
            "Borrowed chords — chords from the parallel key (major ↔ minor).\n" +
            "Use them to add colour and emotion without changing key.");
        // Flipping the toggle switches the card row between borrowed and diatonic chords.
        borrowedToggle.Click += (_, _) =>
        {
            _pickerShowBorrowed = !_pickerShowBorrowed;
            borrowedToggle.Background = _pickerShowBorrowed ? activeBg : inactiveBg;
            BuildChordRow();
        };

        complexityRow.Children.Add(borrowedToggle);

        // ── Assemble popup ───────────────────────────────────────────────

        var content = new StackPanel { Spacing = 6 };
        // Top to bottom: chord cards, complexity and borrowed filters, then durations.
        content.Children.Add(chordRow);
        content.Children.Add(complexityRow);
        content.Children.Add(durationRow);

        var popup = new Border
        {
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Crust)),
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Fretboard)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Child = content
        };

        // The flyout opens below the strip and replaces any earlier attached one. Closed clears
        // selection and repaints, whether the popup closed by a card click or was dismissed.
        flyout = new Flyout { Content = popup, Placement = PlacementMode.Bottom };
        flyout.Closed += (_, _) =>
        {
            VM.SelectedIndex = null;
            InvalidateVisual();
        };
        FlyoutBase.SetAttachedFlyout(this, flyout);
        FlyoutBase.ShowAttachedFlyout(this);
    }

    private void ShowContextMenu(Point pos)
    {
        var menu = new ContextMenu();
        // A chord-removal item appears only when the press lands on a cell.
        var hitIdx = HitTestChordCell(pos);

        if (hitIdx >= 0)
        {
            var removeItem = new MenuItem { Header = "Remove Chord" };
            var capturedIdx = hitIdx;
            removeItem.Click += (_, _) =>
            {
                // The captured index is looked up in VM.Slots when the item is clicked, not when
                // the menu was built.
                _service.RemoveChordInSection(VM.Slots[capturedIdx]);
                VM.SelectedIndex = null;
                InvalidateVisual();
            };
            menu.Items.Add(removeItem);
        }

        // Fix suggestions come from the service regardless of where the press landed.
        var fixSuggestions = _service.GetFixSuggestions();

        if (fixSuggestions.Count > 0)
        {
            // A separator is added only when a removal item precedes the fix group.
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());

            var fixSub = new MenuItem { Header = "Fix to Key" };

            foreach (var suggestion in fixSuggestions)
            {
                var item = new MenuItem { Header = suggestion.Label };
                var captured = suggestion;
                item.Click += (_, _) =>
                {
                    _service.ApplyFix(captured);
                    InvalidateVisual();
                };
                fixSub.Items.Add(item);
            }

            menu.Items.Add(fixSub);
        }

        // The menu opens only when it holds at least one item.
        if (menu.Items.Count > 0)
            menu.Open(this);
    }

    private void ShowProgressionPicker()
    {
        // Declared first so the button lambdas can hide it once it is assigned below.
        Flyout? flyout = null;

        var list = new StackPanel { Spacing = 2, MinWidth = 200 };

        var generateBtn = new Button
        {
            Content = "✦  Generate progression",
            HorizontalContentAlignment = HorizontalAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Text)),
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Good), 0.3),
            Padding = new Thickness(8, 5),
            CornerRadius = new CornerRadius(8)
        };

        generateBtn.Click += (_, _) =>
        {
            // Generating delegates entirely to the service, then closes the menu.
            _service.GenerateProgression();
            flyout?.Hide();
        };

        list.Children.Add(generateBtn);

        void AddSection(string title)
        {
            list.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.SubText0)),
                Margin = new Thickness(4, 4, 4, 2)
            });
        }

        var progressions = _patternStore.LoadChordProgressions();
        // Progressions are split by the project's genre name, which may be null.
        var (recommended, other) = ChordProgressionResolver.GroupByGenre(progressions, _projectService.Project.Genre?.Name);

        if (recommended.Count > 0)
        {
            AddSection("Recommended");
            foreach (var p in recommended) AddProgression(p);
        }

        if (other.Count > 0)
        {
            // With no recommended group, the remaining list gets a neutral heading instead of
            // "Other".
            AddSection(recommended.Count > 0 ? "Other" : "Progressions");
            foreach (var p in other) AddProgression(p);
        }

        // A local function, so calls to it above its declaration are valid C#.
        void AddProgression(ChordProgressionDefinition pDef)
        {
            var key = VM.Key;
            // Each progression is resolved against the key at the time the menu is built; the
            // subtitle joins the names of each resolved entry's Item1 chord with arrows.
            var resolved = ChordProgressionResolver.Resolve(pDef, key);
            var name = string.Join(" → ", resolved.Select(c => ChordFormatting.FormatChordName(c.Item1)));

            var stack = new StackPanel { Spacing = 0 };
            stack.Children.Add(new TextBlock
            {
                Text = pDef.Name,
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Text))
            });
            
            stack.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 11,
                Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.SubText0))
            });

            var btn = new Button
            {
                Content = stack,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Base)),
                Padding = new Thickness(8, 4),
                CornerRadius = new CornerRadius(8)
            };

            var capturedResolved = resolved;
            btn.Click += (_, _) =>
            {
                // The resolved list from menu-building time is what gets applied, even if the key
                // changed while the menu was open.
                _service.ApplyProgression(capturedResolved);
                flyout?.Hide();
            };

            list.Children.Add(btn);
        }

        // Lists taller than 300 pixels scroll instead of growing the popup.
        var scroll = new ScrollViewer
        {
            Content = list,
            MaxHeight = 300,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };

        var popup = new Border
        {
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Crust)),
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse(KiwiPalette.Fretboard)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            Child = scroll
        };

        flyout = new Flyout { Content = popup, Placement = PlacementMode.Bottom };
        FlyoutBase.SetAttachedFlyout(this, flyout);
        FlyoutBase.ShowAttachedFlyout(this);
    }

    // ── Private: tick↔x conversion ──────────────────────────────────────

    private static long SnapToBar(long tick)
    {
        var barTicks = SequencerClock.TicksPerBar;
        // Integer division truncates, so a non-negative tick drops to its bar start; with 1920
        // ticks per bar, 4000 gives 3840.
        return (tick / barTicks) * barTicks;
    }

    private static long SnapToBeat(long tick)
    {
        var beatTicks = SequencerClock.TicksPerBeat;
        // Same rounding per beat; with 480 ticks per beat, 1439 gives 960.
        return (tick / beatTicks) * beatTicks;
    }

    /// <summary>
    /// Scale works in lane coordinates, so LabelWidth is added here and subtracted in XToTick; both
    /// need Scale, which each caller checks first.
    /// </summary>
    private double TickToX(long tick) => Scale!.TickToX(tick) + LabelWidth;

    private long XToTick(double x) => Scale!.XToTick(x - LabelWidth);
}
