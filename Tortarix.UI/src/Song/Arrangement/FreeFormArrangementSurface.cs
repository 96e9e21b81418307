/*
 * Draws and edits a song arrangement: a ruler of bars across the top, a column of track headers on
 * the left, one lane per track holding pattern clips, and an add-track row under the last lane.
 * Ticks become pixels through TickToX and XToTick, and every draw and hit test builds its geometry
 * from the same constants, so what is drawn and what is clicked agree. A press picks one gesture
 * (cursor drag, track reorder, clip move or clone, clip resize) and records it in fields. Moves
 * update only preview values, and release writes the change into the track or project. Double tap
 * renames tracks, opens clips or creates them, and right click opens a per-clip menu.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Studio.Projects;
using System;
using System.Globalization;

namespace Tortarix.UI.Song.Arrangement;

internal sealed class FreeFormArrangementSurface : Control
{
    /// <summary>
    /// Layout constants in pixels. Rows start below the ruler, so row i begins at RulerHeight + i *
    /// RowHeight, and clip x positions start after HeaderColWidth.
    /// </summary>
    internal const double RulerHeight = 28;
    internal const double HeaderColWidth = 110;
    internal const double RowHeight = 48;
    /// <summary>
    /// One bar takes 28 pixels at every zoom level, because this surface has no zoom.
    /// </summary>
    internal const double PixelsPerBar = 28;
    /// <summary>
    /// Smallest drawn and hit-tested clip width. It is also reused as the size of the delete box
    /// and as the icon font size in the row headers.
    /// </summary>
    private const double MinClipWidth = 14;
    /// <summary>
    /// Used as the default bar count for a clip created by double tap.
    /// </summary>
    private const double TrailingBars = 4;

    private readonly CompositionService _compositionService;
    private readonly ProjectService _projectService;
    /// <summary>
    /// Move or clone gesture state. It is set on press over a clip body of an editable track, and
    /// cleared on release after CommitClipDrag.
    /// </summary>
    private PatternPlacement? _dragPlacement;
    private Track? _dragTrack;
    /// <summary>
    /// Distance in ticks from the clip start to the point where it was grabbed. Move previews
    /// subtract it so the clip does not jump to put its start under the pointer.
    /// </summary>
    private long _dragGrabOffsetTicks;
    private long _dragPreviewStart;
    /// <summary>
    /// True when Alt was held at press. The original clip then stays drawn and stays in place, and
    /// release adds a copy.
    /// </summary>
    private bool _dragClone;
    /// <summary>
    /// Row indices for a header drag. A value of -1 means no track drag is active.
    /// </summary>
    private int _dragFromRow = -1;
    private int _dragInsertRow = -1;
    private PatternPlacement? _resizePlacement;
    private Track? _resizeTrack;
    /// <summary>
    /// Resize length shown while dragging the right edge. It is written to the clip only on
    /// release.
    /// </summary>
    private long _resizePreviewLength;
    private const double ResizeHandleWidth = 6;
    private int _hoverTrackRow = -1;
    private bool _isDraggingCursor;
    private bool _isDraggingTrack;
    /// <summary>
    /// The clicked clip, drawn with a selection outline. Deleting it through the menu clears it.
    /// </summary>
    private PatternPlacement? _selectedPlacement;
    private PatternPlacement? _hoverPlacement;
    private bool _hoverAddTrack;
    /// <summary>
    /// Raised when the add-track row is pressed. This surface does not add the track itself.
    /// </summary>
    internal event Action? AddTrackRequested;
    /// <summary>
    /// Raised when a clip is double tapped, or when a new one is created, so another view can open
    /// it.
    /// </summary>
    internal event Action<Track, PatternPlacement>? OpenClipRequested;

    public FreeFormArrangementSurface(ProjectService projectService, CompositionService compositionService)
    {
        _projectService = projectService;
        _compositionService = compositionService;
        // Double taps are handled through the event and not through OnPointerPressed. A double tap
        // therefore also runs the press logic for each of its clicks first.
        DoubleTapped += OnDoubleTapped;
    }

    /// <summary>
    /// Both properties read from _projectService.Project on every access, so the surface always
    /// shows the current project's tracks and never keeps its own copy.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<Track> Tracks => _projectService.Project.Tracks; private Tortarix.Projects.SongStructureOverlay Structure => _projectService.Project.Structure;
    // ---------- geometry ----------

    internal static double TickToX(long tick)
        => HeaderColWidth + (double)tick / SequencerClock.TicksPerBar * PixelsPerBar;

    /// <summary>
    /// Inverse of TickToX. An x left of the header column gives a negative tick, which is clamped
    /// to 0, and fractions are cut toward zero.
    /// </summary>
    internal static long XToTick(double x)
    {
        double tick = (x - HeaderColWidth) / PixelsPerBar * SequencerClock.TicksPerBar;
        return tick < 0 ? 0 : (long)tick;
    }

    /// <summary>
    /// Rounds to the nearest bar start with Math.Round's default round-half-to-even. A tick 2.5
    /// bars in snaps to bar 2, while 3.5 bars snaps to bar 4.
    /// </summary>
    internal static long SnapToBar(long tick)
    {
        long snapped = (long)Math.Round((double)tick / SequencerClock.TicksPerBar) * SequencerClock.TicksPerBar;
        return snapped < 0 ? 0 : snapped;
    }

    /// <summary>
    /// Half-open interval test: touching ends do not count as overlap. A clip ending at bar 4 and
    /// one starting at bar 4 can both exist. The except argument leaves the clip being moved out of
    /// the test so it does not collide with itself.
    /// </summary>
    internal static bool Overlaps(Track track, long start, long end, PatternPlacement? except)
    {
        foreach (PatternPlacement p in track.Placements)
        {
            if (p == except) { continue; }
            if (start < p.EndTick && end > p.StartTick) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Lengths grow only in whole bars added to the pattern length, and the result is never below
    /// the pattern length. Example: a 2-bar pattern starting at bar 0 with the pointer at bar 3.6
    /// gives 1.6 extra bars, rounded to 2, for 4 bars. If the next clip starts at bar 3, the length
    /// is cut back to 2 + floor(1) = 3 bars.
    /// </summary>
    internal static long ResizeClipLength(PatternPlacement clip, long pointerTick, long maxEndTick)
    {
        long basePattern = clip.Pattern.LengthTicks;
        long bar = SequencerClock.TicksPerBar;

        long extraTicks = Math.Max(0, pointerTick - clip.StartTick - basePattern);
        long extraBars = (long)Math.Max(0, Math.Round((double)extraTicks / bar));
        long desired = basePattern + extraBars * bar;

        long maxLength = maxEndTick - clip.StartTick;
        if (desired > maxLength)
        {
            // Floor, not round, so the capped length ends at or before maxEndTick whenever the
            // pattern itself fits. When it does not, the result stays at the pattern length.
            long whole = (long)Math.Max(0, Math.Floor((double)(maxLength - basePattern) / bar));
            desired = basePattern + whole * bar;
        }

        return desired;
    }

    /// <summary>
    /// The grab zone runs from 6 pixels inside the clip's right edge to 2 pixels past it. It is
    /// measured from the unpadded tick position, not from the drawn rectangle.
    /// </summary>
    private static bool IsOnRightEdge(PatternPlacement clip, double x)
    {
        double right = TickToX(clip.EndTick);
        return x >= right - ResizeHandleWidth && x <= right + 2;
    }

    /// <summary>
    /// The song end is the later of the structure overlay's total length and the end of the last
    /// clip on any track. Layout uses it, so clips placed past the structure still widen the
    /// surface.
    /// </summary>
    private long SongEndTick()
    {
        long end = Structure.TotalLengthTicks;
        foreach (Track track in Tracks)
        {
            foreach (PatternPlacement p in track.Placements)
            {
                if (p.EndTick > end) { end = p.EndTick; }
            }
        }
        return end;
    }

    // ---------- layout / measure ----------

    protected override Avalonia.Size MeasureOverride(Avalonia.Size available)
    {
        int rows = Tracks.Count;
        // The extra 112 pixels after the song end leave room to drop or create clips past the last
        // one.
        double width = TickToX(SongEndTick()) + 112;
        // Three tracks, for example, give 28 + 3 * 48 + 48 = 220 pixels.
        double height = RulerHeight + (rows * RowHeight) + RowHeight; // ruler + lanes + add-track row
        return new Avalonia.Size(width, height);
    }

    // ---------- render ----------

    public override void Render(DrawingContext ctx)
    {
        // Brushes are static and built lazily, so they must exist before any drawing below uses
        // them.
        EnsureBrushes();
        ctx.FillRectangle(BgBrush, new Rect(Bounds.Size));

        // Layers are drawn back to front. Headers come after clips so they cover any clip that
        // reaches left of the lane area. The cursor and the drag ghost come last and stay on top.
        DrawLanes(ctx);
        DrawBarGrid(ctx);
        DrawClips(ctx);
        DrawRowHeaders(ctx);
        DrawAddTrackButton(ctx);
        DrawPlaybackCursor(ctx);
        DrawDragGhost(ctx);
    }

    private void DrawLanes(DrawingContext ctx)
    {
        for (int i = 0; i < Tracks.Count; i++)
        {
            double y = RulerHeight + (i * RowHeight);
            // The lane fill is inset by one pixel at top and bottom so the grid line at each row
            // boundary stays visible.
            ctx.FillRectangle(LaneBrush, new Rect(HeaderColWidth, y + 1, Bounds.Width - HeaderColWidth, RowHeight - 2));
            ctx.DrawLine(GridPen, new Point(HeaderColWidth, y), new Point(Bounds.Width, y));
        }

        double bottom = RulerHeight + (Tracks.Count * RowHeight);
        ctx.DrawLine(GridPen, new Point(HeaderColWidth, bottom), new Point(Bounds.Width, bottom));
    }

    private void DrawBarGrid(DrawingContext ctx)
    {
        ctx.FillRectangle(RulerBgBrush, new Rect(HeaderColWidth, 0, Bounds.Width - HeaderColWidth, RulerHeight));

        // Lines and labels appear every 4 bars and stop at the right edge of the control. Labels
        // count from 1, so bar index 0 is labelled "1" and index 4 is labelled "5".
        for (long bar = 0; TickToX(bar * SequencerClock.TicksPerBar) <= Bounds.Width; bar += 4)
        {
            double x = TickToX(bar * SequencerClock.TicksPerBar);
            if (x < HeaderColWidth) { continue; }
            ctx.DrawLine(BarLinePen, new Point(x, 0), new Point(x, Bounds.Height));
            FormattedText label = MakeText((bar + 1).ToString(), 10, SubTextBrush);
            ctx.DrawText(label, new Point(x + 3, (RulerHeight / 2) - (label.Height / 2)));
        }
    }

    private void DrawClips(DrawingContext ctx)
    {
        for (int i = 0; i < Tracks.Count; i++)
        {
            Track track = Tracks[i];
            double y = RulerHeight + (i * RowHeight);
            foreach (PatternPlacement p in track.Placements)
            {
                // During a plain move the clip is skipped in its lane and DrawDragGhost draws it
                // instead. During a clone the original stays visible in place.
                if (p == _dragPlacement && _dragClone == false) { continue; } // dragged clip rendered by ghost
                // While a resize is active, the resized clip uses its preview length instead of
                // its stored end.
                long eff = p == _resizePlacement ? p.StartTick + _resizePreviewLength : p.EndTick;
                Rect rect = ClipRectSpan(p.StartTick, eff, y);
                double tilePixels = TilePixels(p, eff);
                // The resize grip shows only on hovered or selected clips of editable tracks,
                // which matches where a press can start a resize.
                bool showGrip = (p == _hoverPlacement || p == _selectedPlacement) && !track.IsReadOnly;
                DrawClipRect(ctx, p, rect, tilePixels, p == _selectedPlacement, p == _hoverPlacement, showGrip);
            }
        }
    }

    private void DrawClipRect(DrawingContext ctx, PatternPlacement placement, Rect rect, double tilePx, bool isSelected, bool isHover, bool showResizeGrip)
    {
        const float radius = 8;
        // Clips whose pattern has no content get a different fill and no preview.
        bool empty = !PatternAnalyzer.HasContent(placement.Pattern);
        ctx.FillRectangle(empty ? ClipEmptyBrush : ClipBrush, rect, radius);
        ctx.DrawRectangle(null, ClipBorderPen, rect, radius);

        if (isHover && !isSelected) { ctx.FillRectangle(HoverOverlayBrush, rect, radius); }

        if (!empty) { DrawClipPreview(ctx, placement, rect, tilePx); }

        if (!string.IsNullOrEmpty(placement.Pattern.Name))
        {
            FormattedText label = MakeText(placement.Pattern.Name, 10, TextBrush);
            // The name is drawn only when it fits whole; it is never cut off.
            if (label.Width + 6 <= rect.Width)
            {
                ctx.DrawText(label, new Point(rect.X + 4, rect.Y + 2));
            }
        }

        if (showResizeGrip && rect.Width > 10)
        {
            double gx = rect.Right - 3;
            ctx.DrawLine(GripPen, new Point(gx, rect.Y + 4), new Point(gx, rect.Bottom - 4));
        }

        if (isSelected) { ctx.DrawRectangle(null, SelPen, rect.Deflate(1), radius); }
    }

    private static void DrawClipPreview(DrawingContext ctx, PatternPlacement placement, Rect rect, double tilePx)
    {
        // A tilePx of 0 means the clip is no longer than one pattern, so the preview spans the
        // whole rectangle. A tile at least as wide as the clip is handled the same way.
        if (tilePx <= 0 || tilePx >= rect.Width)
        {
            PatternPreviewRenderer.Draw(ctx, placement.Pattern, rect, PreviewBrush, PreviewDimBrush, 3);
            return;
        }

        // The 0.5-pixel margin keeps rounding error from adding a last tile that is almost zero
        // wide. A divider line is drawn before every tile after the first.
        for (double tileX = rect.X; tileX < rect.Right - 0.5; tileX += tilePx)
        {
            double tileWidth = Math.Min(tilePx, rect.Right - tileX);
            PatternPreviewRenderer.Draw(ctx, placement.Pattern, new Rect(tileX, rect.Y, tileWidth, rect.Height), PreviewBrush, PreviewDimBrush, 3);
            if (tileX > rect.X) { ctx.DrawLine(BarLinePen, new Point(tileX, rect.Y + 2), new Point(tileX, rect.Bottom - 2)); }
        }
    }

    /// <summary>
    /// Returns the pixel width of one pattern repeat, or 0 when the clip does not go past one
    /// repeat. Example: a 2-bar pattern in a 6-bar clip gives 2 * 28 = 56 pixels, so three tiles
    /// are drawn.
    /// </summary>
    private static double TilePixels(PatternPlacement placement, long effectiveEndTick)
    {
        long sectionTicks = placement.Pattern.LengthTicks;
        if (sectionTicks <= 0 || (effectiveEndTick - placement.StartTick) <= sectionTicks) { return 0; }
        return (double)sectionTicks / SequencerClock.TicksPerBar * PixelsPerBar;
    }

    /// <summary>Clip rect spans start→end so repeat-tiled clips render across the full length.</summary>
    private Rect ClipRect(PatternPlacement placement, double laneY)
        => ClipRectSpan(placement.StartTick, placement.EndTick, laneY);

    /// <summary>
    /// Rectangles are at least MinClipWidth wide before the 1-pixel side and 2-pixel top and bottom
    /// insets. ClipAt uses this same rectangle for hit tests, so a tiny clip stays clickable.
    /// </summary>
    private static Rect ClipRectSpan(long startTick, long endTick, double laneY)
    {
        double x = TickToX(startTick);
        double w = Math.Max(TickToX(endTick) - x, MinClipWidth);
        return new Rect(x + 1, laneY + 2, w - 2, RowHeight - 4);
    }

    private void DrawRowHeaders(DrawingContext ctx)
    {
        ctx.FillRectangle(HeaderBgBrush, new Rect(0, 0, HeaderColWidth, Bounds.Height));
        ctx.DrawLine(GridPen, new Point(HeaderColWidth, 0), new Point(HeaderColWidth, Bounds.Height));

        // The highlighted row follows the composition service's current track, not a field of this
        // surface.
        Track current = _compositionService.CurrentTrack;
        for (int i = 0; i < Tracks.Count; i++)
        {
            Track t = Tracks[i];
            double y = RulerHeight + (i * RowHeight);
            bool selected = t == current;
            bool hover = _hoverTrackRow == i;
            bool ghost = _isDraggingTrack && i == _dragFromRow;

            if (selected) { ctx.FillRectangle(SelHighlightBrush, new Rect(0, y, HeaderColWidth, RowHeight)); }

            IBrush nameBrush = ghost ? PreviewDimBrush : TextBrush;
            IBrush iconBrush = ghost ? PreviewDimBrush : SubTextBrush;
            FormattedText icon = MakeText(PatternAnalyzer.TypeIcon(t.Type), MinClipWidth, nameBrush);
            FormattedText name = MakeText(t.Name, 12, iconBrush);

            // The delete box sits 18 pixels from the header's right edge and is centred vertically
            // in the row. OnPointerPressed repeats this arithmetic for its hit test.
            Rect deleteRect = new Rect(HeaderColWidth - 18, y + ((RowHeight - MinClipWidth) / 2), MinClipWidth, MinClipWidth);
            // The delete box appears only on hover, and only when more than one track exists, the
            // same condition that allows removal on press.
            if (hover && Tracks.Count > 1)
            {
                ctx.FillRectangle(DeleteBtnBrush, deleteRect, 3);
                FormattedText mark = MakeText("×", 13, TextBrush);
                ctx.DrawText(mark, new Point(deleteRect.X + (deleteRect.Width - mark.Width) / 2, deleteRect.Y + (deleteRect.Height - mark.Height) / 2));
            }
            ctx.DrawText(icon, new Point(8, y + ((RowHeight / 2) - (icon.Height / 2))));

            // The name gets less room when the delete box is shown. A name that does not fit is
            // left out, not shortened.
            double nameMaxWidth = hover && Tracks.Count > 1 ? HeaderColWidth - 44 : HeaderColWidth - 30;
            if ((name.Width + 4) <= nameMaxWidth)
            {
                ctx.DrawText(name, new Point(26, y + ((RowHeight / 2) - (name.Height / 2))));
            }

            if (selected) { ctx.DrawLine(SelPen, new Point(HeaderColWidth - 1, y), new Point(HeaderColWidth - 1, y + RowHeight)); }
        }
    }

    private void DrawAddTrackButton(DrawingContext ctx)
    {
        double y = RulerHeight + (Tracks.Count * RowHeight);
        Rect btnRect = new Rect(2, y + 2, HeaderColWidth - 4, RowHeight - 4);
        ctx.FillRectangle(_hoverAddTrack ? HoverBrush : AddBtnBrush, btnRect, 8);
        FormattedText label = MakeText("+ Track", 13, SubTextBrush);
        ctx.DrawText(label, new Point(btnRect.X + ((btnRect.Width - label.Width) / 2), btnRect.Y + ((btnRect.Height - label.Height) / 2)));
    }

    private void DrawPlaybackCursor(DrawingContext ctx)
    {
        long absoluteTick = _compositionService.AbsolutePlayheadTick;
        // A negative absolute playhead is treated as "not playing", and the editable arrangement
        // cursor is shown instead.
        long displayTick = absoluteTick >= 0 ? absoluteTick : _compositionService.ArrangementCursorTick;
        double x = TickToX(displayTick);
        // A tick that maps left of the lane area is not drawn, which covers a negative arrangement
        // cursor.
        if (x < HeaderColWidth) { return; }
        Tortarix.UI.Core.Theme.KiwiStyle.DrawPlaybackCursor(ctx, x, Bounds.Height, triangleAtTop: true, CursorPen, CursorPen.Brush);
    }

    private void DrawDragGhost(DrawingContext ctx)
    {
        if (_dragPlacement == null || _dragTrack == null) { return; }

        // The drag track is looked up again by reference. If it has left the project list during
        // the drag, no ghost is drawn.
        int index = IndexOfTrack(_dragTrack);
        if (index < 0) { return; }

        double laneY = RulerHeight + (index * RowHeight);
        double ghostX = TickToX(_dragPreviewStart);
        double ghostWidth = Math.Max(TickToX(_dragPreviewStart + _dragPlacement.LengthTicks) - ghostX, MinClipWidth);
        Rect rect = new Rect(ghostX + 1, laneY + 2, ghostWidth - 2, RowHeight - 4);

        long previewEnd = _dragPreviewStart + _dragPlacement.LengthTicks;
        // The ghost fill and border show whether the preview position would overlap another clip.
        // For a move the clip itself is left out of the test; for a clone it is not.
        bool valid = Overlaps(_dragTrack, _dragPreviewStart, previewEnd, _dragClone ? null : _dragPlacement) == false;

        const float radius = 8;
        ctx.FillRectangle(valid ? HoverBrush : DeleteBtnBrush, rect, radius);
        ctx.DrawRectangle(null, valid ? ClipBorderPen : SelPen, rect, radius);
        if (PatternAnalyzer.HasContent(_dragPlacement.Pattern)) { PatternPreviewRenderer.Draw(ctx, _dragPlacement.Pattern, rect, PreviewBrush, PreviewDimBrush, 3); }
    }

    // ---------- input ----------

    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Keep hover state while a drag or resize is in progress.
        if (_dragPlacement != null || _resizePlacement != null || _isDraggingTrack || _isDraggingCursor)
        {
            return;
        }

        _hoverPlacement = null;
        _hoverTrackRow = -1;
        _hoverAddTrack = false;
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Avalonia.Point pos = e.GetPosition(this);
        PointerPointProperties props = e.GetCurrentPoint(this).Properties;

        // Right click is handled first and never starts a drag. Clips on read-only tracks get no
        // menu.
        if (props.IsRightButtonPressed)
        {
            (Track? Track, PatternPlacement? Placement) hit = ClipAt(pos);
            if (hit.Placement != null && hit.Track != null && !hit.Track.IsReadOnly)
            {
                ShowClipContextMenu(hit.Track, hit.Placement);
                e.Handled = true;
            }
            return;
        }

        // The cursor can be grabbed only while not playing and below the ruler, within 6 pixels
        // either side. This test runs before the header and clip tests, so it wins when the cursor
        // sits over a clip.
        if (_compositionService.AbsolutePlayheadTick < 0 && pos.Y >= RulerHeight)
        {
            double cursorX = TickToX(_compositionService.ArrangementCursorTick);
            if (Math.Abs(pos.X - cursorX) <= 6)
            {
                _isDraggingCursor = true;
                // Capturing the pointer keeps move and release events arriving here while the
                // pointer is outside the control, so each gesture always ends in
                // OnPointerReleased.
                e.Pointer.Capture(this);
                Cursor = new Cursor(StandardCursorType.SizeWestEast);
                return;
            }
        }

        double addTrackY = RulerHeight + (Tracks.Count * RowHeight);
        bool isAddTrackBtn = pos.X < HeaderColWidth && pos.Y >= addTrackY && pos.Y < addTrackY + RowHeight;

        if (isAddTrackBtn)
        {
            AddTrackRequested?.Invoke();
            return;
        }

        if (pos.Y < RulerHeight && pos.X >= HeaderColWidth)
        {
            // Clicks in the ruler snap the cursor to the nearest bar. Cursor drags set it
            // unsnapped in OnPointerMoved.
            _compositionService.ArrangementCursorTick = SnapToBar(XToTick(pos.X));
            InvalidateVisual();
            return;
        }

        // Header area
        if (pos.X < HeaderColWidth && pos.Y >= RulerHeight)
        {
            // The row comes from integer division of the offset below the ruler. Example: y = 100
            // gives (100 - 28) / 48 = 1.5, cut to row 1.
            int rowIdx = (int)((pos.Y - RulerHeight) / RowHeight);
            if (rowIdx < 0 || rowIdx >= Tracks.Count) { return; }

            double deleteX = HeaderColWidth - 18;
            double deleteY = RulerHeight + (rowIdx * RowHeight) + ((RowHeight - MinClipWidth) / 2);
            if (Tracks.Count > 1 && pos.X >= deleteX && pos.X <= deleteX + MinClipWidth && pos.Y >= deleteY && pos.Y <= deleteY + MinClipWidth)
            {
                // After a removal the measured size changes, so layout is invalidated as well as
                // visuals.
                _projectService.RemoveTrack(Tracks[rowIdx]);
                InvalidateMeasure();
                InvalidateVisual();
                return;
            }

            // Any header press that is not a delete selects the track and starts a track drag. A
            // press and release on the same row leaves the order unchanged.
            _compositionService.SelectTrack(Tracks[rowIdx]);
            _dragFromRow = rowIdx;
            _dragInsertRow = rowIdx;
            _isDraggingTrack = true;
            e.Pointer.Capture(this);
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
            InvalidateVisual();
            return;
        }

        (Track? track, PatternPlacement? placement) = ClipAt(pos);
        // A null track means the press was outside every lane, such as the add-track row's lane
        // area. Nothing is selected then.
        if (track == null) { return; }
        _compositionService.SelectTrack(track);

        if (placement != null)
        {
            _selectedPlacement = placement;
            if (!track.IsReadOnly)
            {
                // The right-edge test wins over the body, so pressing the grip always resizes and
                // never moves.
                if (IsOnRightEdge(placement, pos.X))
                {
                    _resizePlacement = placement;
                    _resizeTrack = track;
                    // The preview starts at the current length, so a release without movement
                    // writes back the same length.
                    _resizePreviewLength = placement.LengthTicks;
                    e.Pointer.Capture(this);
                    Cursor = new Cursor(StandardCursorType.SizeWestEast);
                }
                else
                {
                    _dragPlacement = placement;
                    _dragTrack = track;
                    _dragGrabOffsetTicks = XToTick(pos.X) - placement.StartTick;
                    _dragPreviewStart = placement.StartTick;
                    // Alt is read only at press; pressing or releasing it mid-drag does not switch
                    // between move and clone.
                    _dragClone = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
                    e.Pointer.Capture(this);
                }
            }
        }
        else
        {
            // Clicking empty lane space clears the clip selection but still selects the track.
            _selectedPlacement = null;
        }

        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Avalonia.Point pos = e.GetPosition(this);

        if (_isDraggingCursor)
        {
            // The cursor follows the pointer without bar snapping while dragged.
            _compositionService.ArrangementCursorTick = XToTick(pos.X); InvalidateVisual(); return;
        }

        if (_isDraggingTrack)
        {
            // Adding half a row before dividing snaps to the nearest row boundary, not the row
            // under the pointer. Example: y = 100 gives (100 - 28 + 24) / 48 = 2, while plain
            // division gives row 1. The result is clamped to valid rows.
            int targetRow = Math.Clamp((int)((pos.Y - RulerHeight + RowHeight / 2) / RowHeight), 0, Tracks.Count - 1);
            if (targetRow != _dragInsertRow) { _dragInsertRow = targetRow; InvalidateVisual(); }
            return;
        }

        if (_resizePlacement != null && _resizeTrack != null)
        {
            // Searching from StartTick + 1 skips the clip itself. A clip with no later neighbour
            // gets long.MaxValue, which leaves its length unbounded.
            long maxEnd = NextPlacementStart(_resizeTrack, _resizePlacement.StartTick + 1);
            _resizePreviewLength = ResizeClipLength(_resizePlacement, XToTick(pos.X), maxEnd);
            InvalidateVisual();
            return;
        }

        if (_dragPlacement != null)
        {
            long requestedStart = XToTick(pos.X) - _dragGrabOffsetTicks;
            // Negative starts are clamped before snapping, so a clip dragged past the left edge
            // stops at tick 0.
            _dragPreviewStart = SnapToBar(requestedStart < 0 ? 0 : requestedStart);
            InvalidateVisual();
            return;
        }

        // hover feedback
        (Track? track, PatternPlacement? placement) = ClipAt(pos);

        // The hover checks use the same geometry as OnPointerPressed, so hover feedback marks
        // exactly what a press there would do.
        double addTrackY = RulerHeight + (Tracks.Count * RowHeight);
        bool onAddBtn = pos.X < HeaderColWidth && pos.Y >= addTrackY && pos.Y < addTrackY + RowHeight;

        int hoverRow = -1;
        if (pos.X < HeaderColWidth && pos.Y >= RulerHeight)
        {
            int rowIdx = (int)((pos.Y - RulerHeight) / RowHeight);
            if (rowIdx >= 0 && rowIdx < Tracks.Count) { hoverRow = rowIdx; }
        }

        double onCursorX = _compositionService.AbsolutePlayheadTick < 0
            ? TickToX(_compositionService.ArrangementCursorTick)
            : -1;
        bool onCursor = onCursorX >= HeaderColWidth && pos.Y >= RulerHeight && Math.Abs(pos.X - onCursorX) <= 6;

        bool onResizeEdge = placement != null && track != null && !track.IsReadOnly && IsOnRightEdge(placement, pos.X);
        // The pointer cursor is set on every move, but a redraw is requested only when the hovered
        // clip, row or button changes.
        Cursor = (onCursor || onResizeEdge) ? new Cursor(StandardCursorType.SizeWestEast) : Cursor.Default;

        if (placement != _hoverPlacement || onAddBtn != _hoverAddTrack || hoverRow != _hoverTrackRow)
        {
            _hoverPlacement = placement;
            _hoverAddTrack = onAddBtn;
            _hoverTrackRow = hoverRow;
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // The release branches are separate ifs, not else-ifs, so any combination of active
        // gesture states is cleared in one release.
        if (_isDraggingCursor)
        {
            e.Pointer.Capture(null);
            _isDraggingCursor = false;
            Cursor = Cursor.Default;
            InvalidateVisual();
        }

        if (_isDraggingTrack)
        {
            e.Pointer.Capture(null);
            // MoveTrack gets the original and target indices. When they are equal, the project is
            // not touched.
            if (_dragFromRow != _dragInsertRow) { _projectService.MoveTrack(_dragFromRow, _dragInsertRow); }
            _isDraggingTrack = false;
            _dragFromRow = -1;
            _dragInsertRow = -1;
            Cursor = Cursor.Default;
            InvalidateVisual();
        }

        if (_resizePlacement != null)
        {
            e.Pointer.Capture(null);
            // The preview length is committed only here. Until release the placement keeps its old
            // length.
            _resizePlacement.SetClipLength(_resizePreviewLength);
            _resizePlacement = null;
            _resizeTrack = null;
            Cursor = Cursor.Default;
            InvalidateMeasure();
            InvalidateVisual();
        }

        if (_dragPlacement != null && _dragTrack != null)
        {
            e.Pointer.Capture(null);
            // Commit runs before the drag fields are cleared, because CommitClipDrag reads them.
            CommitClipDrag();
            _dragPlacement = null;
            _dragTrack = null;
            _dragClone = false;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Moves with no change or onto another clip are dropped silently. A clone holds one pattern
    /// repeat, so it is checked with the pattern length; a move is checked with the full clip length.
    /// </summary>
    private void CommitClipDrag()
    {
        PatternPlacement placement = _dragPlacement!;
        Track track = _dragTrack!;
        long newStart = _dragPreviewStart;
        // newEnd spans one pattern repeat, which is the length a clone starts with.
        long newEnd = newStart + placement.Pattern.LengthTicks;

        if (_dragClone)
        {
            if (!Overlaps(track, newStart, newEnd, null))
            {
                track.AddPlacement(new PatternPlacement(placement.Pattern.Clone(), newStart));
            }
            return;
        }

        // Dropping on the same start is a no-op, which avoids removing and re-adding the clip.
        if (newStart == placement.StartTick) { return; }
        if (Overlaps(track, newStart, newStart + placement.LengthTicks, placement)) { return; }

        // The placement is taken out of the track before StartTick changes and added back
        // afterwards, so the track never holds it while its start is being changed.
        track.RemovePlacement(placement);
        placement.StartTick = newStart;
        track.AddPlacement(placement);
    }

    private (Track? Track, PatternPlacement? Placement) ClipAt(Avalonia.Point pos)
    {
        if (pos.X < HeaderColWidth || pos.Y < RulerHeight) { return (null, null); }
        // Row is found the same way as in the header tests. The first clip whose padded rectangle
        // contains x is returned, and the y position inside the lane is not checked.
        int row = (int)((pos.Y - RulerHeight) / RowHeight);
        if (row < 0 || row >= Tracks.Count) { return (null, null); }
        Track track = Tracks[row];
        double laneY = RulerHeight + (row * RowHeight);

        foreach (PatternPlacement p in track.Placements)
        {
            Rect rect = ClipRect(p, laneY);
            if (pos.X >= rect.X && pos.X < rect.X + rect.Width) { return (track, p); }
        }

        return (track, null);
    }

    private int IndexOfTrack(Track track)
    {
        for (int i = 0; i < Tracks.Count; i++)
        {
            if (Tracks[i] == track) { return i; }
        }
        return -1;
    }

    /// <summary>
    /// Returns long.MaxValue when no clip starts at or after afterTick. Callers subtract from it
    /// without overflow because ticks here are never negative.
    /// </summary>
    private static long NextPlacementStart(Track track, long afterTick)
    {
        long next = long.MaxValue;
        foreach (PatternPlacement p in track.Placements)
        {
            if (p.StartTick >= afterTick && p.StartTick < next) { next = p.StartTick; }
        }
        return next;
    }

    private void CreateClipAt(Track track, long startTick)
    {
        if (track.IsReadOnly) { return; }

        // Use up to 4 bars, limited by the gap to the next placement.
        long gapToNext = NextPlacementStart(track, startTick) - startTick;
        if (gapToNext < SequencerClock.TicksPerBar) { return; } // not enough free room at this lane

        // Example: a 10-bar gap gives min(4, 10) = 4 bars, and a 2.5-bar gap gives 2 bars. Gaps
        // under one bar return above.
        long defaultBars = (int)Math.Min(TrailingBars, gapToNext / SequencerClock.TicksPerBar);
        long lengthTicks = defaultBars * SequencerClock.TicksPerBar;

        ITrackPattern pattern = TrackPatternFactory.CreateFresh(track, track.Name, lengthTicks);
        var placement = new PatternPlacement(pattern, startTick);
        track.AddPlacement(placement);
        _selectedPlacement = placement;
        OpenClipRequested?.Invoke(track, placement);
        InvalidateMeasure();
        InvalidateVisual();
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        Avalonia.Point pos = e.GetPosition(this);

        // Header double taps rename the track and never reach the clip logic below.
        if (pos.X < HeaderColWidth && pos.Y >= RulerHeight)
        {
            int rowIdx = (int)((pos.Y - RulerHeight) / RowHeight);
            if (rowIdx >= 0 && rowIdx < Tracks.Count)
            {
                new RenameTrackFlyout(this, Tracks[rowIdx], InvalidateVisual).Show();
                return;
            }
        }

        (Track? track, PatternPlacement? placement) = ClipAt(pos);
        if (track == null) { return; }

        if (placement != null)
        {
            _selectedPlacement = placement;
            OpenClipRequested?.Invoke(track, placement);
            InvalidateVisual();
            return;
        }

        // Double tapping empty lane space creates a clip at the nearest bar start.
        CreateClipAt(track, SnapToBar(XToTick(pos.X)));
    }

    private void ShowClipContextMenu(Track track, PatternPlacement placement)
    {
        var menu = new MenuFlyout();

        var rename = new MenuItem { Header = "Rename…", FontSize = 13 };
        rename.Click += (_, _) => new RenameClipFlyout(this, placement, InvalidateVisual).Show();
        menu.Items.Add(rename);

        var duplicate = new MenuItem { Header = "Duplicate (right)", FontSize = 13 };
        duplicate.Click += (_, _) =>
        {
            // Duplicate places a one-pattern copy right after the clip's end. If that space is
            // taken it does nothing and gives no feedback.
            long startAfter = placement.EndTick;
            long endAfter = startAfter + placement.Pattern.LengthTicks;
            if (!Overlaps(track, startAfter, endAfter, null))
            {
                track.AddPlacement(new PatternPlacement(placement.Pattern.Clone(), startAfter));
                InvalidateMeasure();
                InvalidateVisual();
            }
        };
        menu.Items.Add(duplicate);

        var delete = new MenuItem { Header = "Delete clip", FontSize = 13 };
        delete.Click += (_, _) =>
        {
            // Removing a clip also clears the selection when it pointed at that clip, so no
            // highlight is left for a clip that is gone.
            track.RemovePlacement(placement);
            if (placement == _selectedPlacement) { _selectedPlacement = null; }
            InvalidateMeasure();
            InvalidateVisual();
        };
        menu.Items.Add(delete);

        menu.ShowAt(this, true);
    }


    // ---------- brushes / text ----------

    private static FormattedText MakeText(string s, double size, IBrush brush)
        => new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, KiwiStyle.MonoNormal, size, brush);

    // Themed brushes/pens cached as statics (one set, shared across surfaces),
    // rebuilt when the theme generation changes rather than once per render.
    private static int _gen = -1;
    private static IBrush BgBrush = null!, HeaderBgBrush = null!, RulerBgBrush = null!, LaneBrush = null!, ClipBrush = null!, ClipEmptyBrush = null!, SelHighlightBrush = null!;
    private static IBrush TextBrush = null!, SubTextBrush = null!, PreviewBrush = null!, PreviewDimBrush = null!, AddBtnBrush = null!, HoverBrush = null!, HoverOverlayBrush = null!, DeleteBtnBrush = null!;
    private static IPen GridPen = null!, BarLinePen = null!, ClipBorderPen = null!, SelPen = null!, CursorPen = null!, GripPen = null!;

    private static void EnsureBrushes()
    {
        // The brushes are static and shared by every instance. They are rebuilt only when the
        // theme generation changes, and _gen starts at -1 so the first call builds them.
        if (_gen == ThemeBrushCache.Generation) { return; }
        _gen = ThemeBrushCache.Generation;
        BgBrush = KiwiStyle.MakeBrush(KiwiPalette.Base);
        HeaderBgBrush = KiwiStyle.MakeBrush(KiwiPalette.Mantle);
        RulerBgBrush = KiwiStyle.MakeBrush(KiwiPalette.Mantle);
        LaneBrush = KiwiStyle.MakeBrush("#0B1408");
        ClipBrush = KiwiStyle.MakeBrush(KiwiPalette.Surface);
        ClipEmptyBrush = KiwiStyle.MakeBrush("#0B1408");
        SelHighlightBrush = KiwiStyle.MakeBrush(KiwiPalette.Primary, 0x33);
        TextBrush = KiwiStyle.MakeBrush(KiwiPalette.Text);
        SubTextBrush = KiwiStyle.MakeBrush(KiwiPalette.SubText1);
        PreviewBrush = KiwiStyle.MakeBrush(KiwiPalette.Primary);
        PreviewDimBrush = KiwiStyle.MakeBrush(KiwiPalette.Primary, 0xB3);
        AddBtnBrush = KiwiStyle.MakeBrush(KiwiPalette.Overlay0);
        HoverBrush = KiwiStyle.MakeBrush(KiwiPalette.Hover);
        HoverOverlayBrush = KiwiStyle.MakeBrush(KiwiPalette.Hover, 0x80);
        DeleteBtnBrush = KiwiStyle.MakeBrush("#f38ba8", 0xD9);
        GridPen = KiwiStyle.MakePen(KiwiPalette.Overlay0, 1);
        BarLinePen = new Pen(KiwiStyle.MakeBrush(KiwiPalette.Overlay0, 0x5A));
        ClipBorderPen = new Pen(KiwiStyle.MakeBrush(KiwiPalette.Overlay0));
        SelPen = KiwiStyle.MakePen(KiwiPalette.Primary, 2);
        CursorPen = KiwiStyle.MakePen("#f9e2af", 2);
        GripPen = new Pen(KiwiStyle.MakeBrush(KiwiPalette.SubText1, 0xC8), 2);
    }
}
