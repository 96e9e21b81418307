/*
 * Draws and drives the song arrangement grid. A harmony strip runs across the top, there is one
 * row per track and one column per section, and each cell shows the pattern placed on that track
 * at the section's start tick. Render lays out columns from section lengths, then paints headers,
 * harmony, cells, grid, the add-track button, the playback cursor and any drag marker, in that
 * order, so later layers sit on top. Pointer handlers share the hover, selection and drag fields
 * with the drawing code. A press sets state and captures the pointer, a move updates the insert
 * position or cursor tick, and a release commits moves through ProjectService. Selection is
 * forwarded to CompositionService, and actions that need other UI are raised as events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Song.Arrangement;

/// <summary>
/// Owns no project data of its own: Sections and Tracks must both be set before anything but the
/// background is drawn or any pointer input is handled.
/// </summary>
internal sealed class ArrangementSurface : Control
{
  /// <summary>
  /// Theme generation recorded at the last brush rebuild; EnsureBrushes compares it against
  /// ThemeBrushCache.Generation to decide whether the static brushes below are stale.
  /// </summary>
  private static int _gen = -1;
  /// <summary>
  /// Brushes and pens are static, so every surface instance shares one set; they stay null until
  /// EnsureBrushes first runs, which Render does before any drawing.
  /// </summary>
  private static IBrush BgBrush = null!, HeaderBgBrush = null!, CellBgBrush = null!, CellEmptyBrush = null!, SelHighlightBrush = null!,
    GridLineBrush = null!, TextBrush = null!, SubTextBrush = null!, PreviewBrush = null!, PreviewDimBrush = null!, SharedBadgeBrush = null!,
    AddBtnBrush = null!, HoverBrush = null!, HoverOverlayBrush = null!, DeleteBtnBrush = null!;
  private static IPen GridPen = null!, GridDashedPen = null!, CellBorderPen = null!, SelPen = null!, ArrangementCursorPen = null!, EffectChangePen = null!, AutomationGlyphPen = null!;
  private static IBrush FxBadgeBrush = null!;

  /// <summary>
  /// When false, DrawGridLines skips the dashed vertical section boundaries and draws only the
  /// horizontal lines and the header border.
  /// </summary>
  internal bool StructureEnabled { get; set; } = true;
  private readonly CompositionService _compositionService;
  /// <summary>
  /// Copied pattern for the Copy/Paste cell menu, held per surface; it is a clone, so later edits
  /// to the source cell do not change it.
  /// </summary>
  private ITrackPattern? _clipboardPattern;
  /// <summary>
  /// Track type the clipboard pattern came from; paste is enabled only on a track of the same type.
  /// </summary>
  private TrackType _clipboardTrackType;
  private bool _hoverAddTrack;
  /// <summary>
  /// Column and row of the cell under the pointer, or (-1, -1) when the pointer is not over a cell,
  /// matching what HitTest returns.
  /// </summary>
  private (int, int) _hoverCell = (-1, -1);
  /// <summary>
  /// Index of the track header under the pointer, or -1; it decides which row shows the delete
  /// button.
  /// </summary>
  private int _hoverTrackRow = -1;
  private bool _isDraggingCursor;
  /// <summary>
  /// From/insert indices of the active track or section drag; -1 when idle, and reset to -1 on
  /// release.
  /// </summary>
  private int _dragFromCol = -1, _dragFromRow = -1, _dragInsertCol = -1, _dragInsertRow = -1;
  private bool _isDraggingSection, _isDraggingTrack;
  /// <summary>
  /// Layout in pixels. The harmony strip fills y 0..28, track row r starts at 28 + r * 48, and
  /// columns start at x 110 with 28 px per bar but never narrower than 80. A 36 px strip is
  /// reserved to the right of the last column.
  /// </summary>
  internal const double HarmonyRowHeight = 28, TrackRowsY = 28, HeaderColWidth = 110, RowHeight = 48, BarWidth = 28, MinColWidth = 80, AddBtnWidth = 36;
  private List<SectionRegion>? _sections;
  private SectionRegion? _selectedSection;
  private Track? _selectedTrack;
  private List<Track>? _tracks;
  private readonly ProjectService _projectService;

  public ArrangementSurface(ProjectService projectService, CompositionService compositionService)
  {
    _projectService = projectService;
    _compositionService = compositionService;
    DoubleTapped += OnDoubleTapped;
  }

  /// <summary>
  /// Column widths depend on sections, so a new list triggers a measure pass as well as a redraw.
  /// </summary>
  public List<SectionRegion>? Sections { get => _sections; set { _sections = value; InvalidateMeasure(); InvalidateVisual(); } }
  /// <summary>
  /// Selection only affects painting, so no remeasure is needed; assigning here does not notify
  /// CompositionService.
  /// </summary>
  public SectionRegion? SelectedSection { get => _selectedSection; set { _selectedSection = value; InvalidateVisual(); } }
  public Track? SelectedTrack { get => _selectedTrack; set { _selectedTrack = value; InvalidateVisual(); } }

  /// <summary>
  /// Track count sets the control height, so a new list remeasures as well as redraws.
  /// </summary>
  public List<Track>? Tracks { get => _tracks; set { _tracks = value; InvalidateMeasure(); InvalidateVisual(); } }

  /// <summary>
  /// Repaints the whole surface each time. The column positions are computed once per render and
  /// passed to every draw step so they all agree.
  /// </summary>
  public override void Render(DrawingContext ctx)
  {
    EnsureBrushes();
    ctx.FillRectangle(BgBrush, new Rect(Bounds.Size));
    if (_sections is null || _tracks is null) return;

    var colX = ComputeColumnXs();

    DrawRowHeaders(ctx);
    DrawHarmonyRow(ctx, colX);
    DrawCells(ctx, colX);
    DrawGridLines(ctx, colX);
    DrawAddButtons(ctx, colX);
    DrawPlaybackCursor(ctx, colX);
    DrawDragIndicator(ctx, colX);
  }

  /// <summary>
  /// Raised when the "+ Track" button below the last row is clicked; the surface does not add the
  /// track itself.
  /// </summary>
  internal event Action? AddTrackRequested;
  /// <summary>
  /// Raised from the cell context menu with the source track and section; copying into the other
  /// sections of the same role is left to the handler.
  /// </summary>
  internal event Action<Track, SectionRegion>? CopyToAllRequested;
  /// <summary>
  /// Raised on a double tap over a cell, after that cell is selected.
  /// </summary>
  internal event Action<SectionRegion, Track>? OpenEditorRequested;
  internal event Action<Track>? TrackHeaderClicked;

  /// <summary>
  /// Starts a section reorder drag for the given column. OnPointerPressed only selects on a section
  /// header, so section drags begin only through this call. Capturing the pointer keeps moves and
  /// the release routed here even if the pointer leaves the control.
  /// </summary>
  internal void BeginSectionDrag(int col, PointerPressedEventArgs e)
  {
    if (_sections is null) return;
    _dragFromCol = col;
    _dragInsertCol = col;
    _isDraggingSection = true;
    e.Pointer.Capture(this);
    Cursor = new Cursor(StandardCursorType.SizeWestEast);
    InvalidateVisual();
  }

  /// <summary>
  /// Example: a 4-bar section gives 4 * 28 = 112 px; a 2-bar section gives 56 px, raised to the 80
  /// px minimum.
  /// </summary>
  internal double ColWidth(int c) => Math.Max(_sections![c].LengthBars * BarWidth, MinColWidth);

  /// <summary>
  /// Returns the left x of each column as a running sum starting after the header column. Example:
  /// sections of 4 and 2 bars give [110, 222]. Requires Sections to be set.
  /// </summary>
  internal double[] ComputeColumnXs()
  {
    var xs = new double[_sections!.Count];
    double x = HeaderColWidth;
    for (int i = 0; i < _sections.Count; i++)
    {
      xs[i] = x;
      x += Math.Max(_sections[i].LengthBars * BarWidth, MinColWidth);
    }

    return xs;
  }

  /// <summary>
  /// Sizes the control to fit the whole grid, so a scroll viewer around it can scroll. Example: 3
  /// tracks and the 4- and 2-bar sections give width 110 + 112 + 80 + 36 = 338 and height 28 + 3 *
  /// 48 + 48 = 220, the extra row holding the add button.
  /// </summary>
  protected override Size MeasureOverride(Size available)
  {
    int trackCount = _tracks?.Count ?? 0;
    double sectionsWidth = 0;
    if (_sections is not null)
      for (int i = 0; i < _sections.Count; i++)
        sectionsWidth += ColWidth(i);
    double width = HeaderColWidth + sectionsWidth + AddBtnWidth;
    double height = TrackRowsY + trackCount * RowHeight + RowHeight;
    return new Size(width, height);
  }

  protected override void OnPointerExited(PointerEventArgs e)
  {
    base.OnPointerExited(e);

    // Ignore PointerExited during active drag - mouse can briefly leave the
    // control between the press and the first PointerMoved after capture.
    if (_isDraggingTrack || _isDraggingSection || _isDraggingCursor) return;

    _hoverCell = (-1, -1);
    _hoverAddTrack = false;
    _hoverTrackRow = -1;
    InvalidateVisual();
  }

  /// <summary>
  /// Dispatches by mode. An active cursor, track or section drag consumes the move; otherwise hover
  /// state is recomputed, and a redraw is requested only when something changed.
  /// </summary>
  protected override void OnPointerMoved(PointerEventArgs e)
  {
    base.OnPointerMoved(e);
    if (_sections is null || _tracks is null) return;
    var pos = e.GetPosition(this);

    if (_isDraggingCursor)
    {
      var colX = ComputeColumnXs();
      // Points outside every column yield -1 and are ignored, so the cursor stays at its last
      // in-range tick.
      long tick = XToTick(pos.X, colX);
      if (tick >= 0) { _compositionService.ArrangementCursorTick = tick; InvalidateVisual(); }
      return;
    }

    if (_isDraggingTrack)
    {
      // Adding half a row rounds to the nearest row boundary. Example: y = 100 gives (100 - 28 +
      // 24) / 48 = 2.
      int newRow = (int)((pos.Y - TrackRowsY + RowHeight / 2) / RowHeight);
      newRow = Math.Clamp(newRow, 0, _tracks.Count - 1);
      if (newRow != _dragInsertRow)
      {
        _dragInsertRow = newRow;
        InvalidateVisual();
      }

      return;
    }

    if (_isDraggingSection)
    {
      var colX = ComputeColumnXs();
      int newCol = FindNearestColumnInsert(pos.X, colX);
      newCol = Math.Clamp(newCol, 0, _sections.Count - 1);
      if (newCol != _dragInsertCol)
      {
        _dragInsertCol = newCol;
        InvalidateVisual();
      }

      return;
    }

    var colXs = ComputeColumnXs();
    double bottomY = TrackRowsY + _tracks.Count * RowHeight;
    bool hoverAdd = pos.X < HeaderColWidth && pos.Y >= bottomY && pos.Y < bottomY + RowHeight;
    var cell = HitTest(pos, colXs);

    // Check for track header hover (rows 0..N-1, x < HeaderColWidth)
    int trackHoverRow = -1;
    if (pos.X < HeaderColWidth && pos.Y >= TrackRowsY)
    {
      int trackRow = (int)((pos.Y - TrackRowsY) / RowHeight);
      if (trackRow >= 0 && trackRow < _tracks.Count) trackHoverRow = trackRow;
    }

    // The cursor can be grabbed only when there is no live playhead (negative absolute tick) and
    // the pointer is within 6 px of the drawn cursor line; this uses the same test
    // OnPointerPressed uses to start the drag.
    bool hoverPlayhead = _compositionService.AbsolutePlayheadTick < 0
      && TickToX(_compositionService.ArrangementCursorTick, colXs) is var pCursorX and >= 0
      && Math.Abs(pos.X - pCursorX) <= 6;
    Cursor = hoverPlayhead ? new Cursor(StandardCursorType.SizeWestEast) : Cursor.Default;

    if (hoverAdd != _hoverAddTrack || cell != _hoverCell || trackHoverRow != _hoverTrackRow)
    {
      _hoverAddTrack = hoverAdd;
      _hoverCell = cell;
      _hoverTrackRow = trackHoverRow;
      InvalidateVisual();
    }
  }

  /// <summary>
  /// Checks regions in a fixed priority order and acts on the first match: right-click menu, cursor
  /// grab, add-track button, harmony label, delete button, track header, section header, then a
  /// grid cell.
  /// </summary>
  protected override void OnPointerPressed(PointerPressedEventArgs e)
  {
    base.OnPointerPressed(e);
    if (_sections is null || _tracks is null) return;
    var pos = e.GetPosition(this);

    if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
    {
      // Right-clicks open the menu only over a grid cell; elsewhere they are swallowed without any
      // other action.
      var (rightCol, rightRow) = HitTest(pos, ComputeColumnXs());
      if (rightCol >= 0 && rightRow >= 0)
      {
        ShowCellContextMenu(rightCol, rightRow);
        e.Handled = true;
      }

      return;
    }

    if (_compositionService.AbsolutePlayheadTick < 0)
    {
      var cursorX = TickToX(_compositionService.ArrangementCursorTick, ComputeColumnXs());
      if (cursorX >= 0 && Math.Abs(pos.X - cursorX) <= 6)
      {
        _isDraggingCursor = true;
        e.Pointer.Capture(this);
        Cursor = new Cursor(StandardCursorType.SizeWestEast);
        return;
      }
    }

    double bottomY = TrackRowsY + _tracks!.Count * RowHeight;

    // Add track button (left margin)
    if (pos.X < HeaderColWidth && pos.Y >= bottomY && pos.Y < bottomY + RowHeight)
    {
      AddTrackRequested?.Invoke();
      return;
    }

    // Harmony row label (0..TrackRowsY) - no interaction
    if (pos.X < HeaderColWidth && pos.Y >= 0 && pos.Y < TrackRowsY) return;

    // Check X button on track header BEFORE selecting
    if (pos.X < HeaderColWidth && pos.Y >= TrackRowsY && _tracks.Count > 1)
    {
      // The delete hit box uses the same geometry DrawRowHeaders uses for the × button (x 92..106,
      // vertically centred in the row). It needs no hover, and is tested before selection so a
      // click on it does not also start a drag. A single remaining track cannot be deleted.
      for (int r = 0; r < _tracks.Count; r++)
      {
        double rowTop = TrackRowsY + r * RowHeight;
        const double btnX = 92, btnSize = 14;
        double btnY = rowTop + (RowHeight - btnSize) / 2;
        if (pos.X >= btnX && pos.X <= btnX + btnSize && pos.Y >= btnY && pos.Y <= btnY + btnSize)
        {
          _projectService?.RemoveTrack(_tracks[r]);
          // Reassigning Tracks reloads the list from the project and remeasures for the new row
          // count.
          Tracks = _projectService?.Project.Tracks;
          InvalidateVisual();
          return;
        }
      }
    }

    // Track header - select (row index 0..N-1, x < HeaderColWidth)
    if (pos.X < HeaderColWidth && pos.Y >= TrackRowsY)
    {
      // Truncating division maps y to the row it falls in. Example: y = 100 gives (100 - 28) / 48
      // = 1.
      int row = (int)((pos.Y - TrackRowsY) / RowHeight);
      if (row >= 0 && row < _tracks.Count)
      {
        // Selecting a track header also arms a row drag from that row; if the pointer is released
        // without moving rows, the release commits nothing.
        var t = _tracks[row];
        _selectedTrack = t;
        _compositionService?.SelectTrack(t);
        TrackHeaderClicked?.Invoke(t);
        _dragFromRow = row;
        _dragInsertRow = row;
        _isDraggingTrack = true;
        e.Pointer.Capture(this);
        Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
        InvalidateVisual();
      }

      return;
    }

    // Section header - select
    if (pos.Y >= 0 && pos.Y < TrackRowsY && pos.X >= HeaderColWidth)
    {
      var colX = ComputeColumnXs();
      for (int c = 0; c < _sections.Count; c++)
      {
        // Column ranges are half-open, so a point on a shared border belongs to the right-hand
        // column.
        if (pos.X >= colX[c] && pos.X < colX[c] + ColWidth(c))
        {
          _selectedSection = _sections[c];
          _compositionService?.SelectSection(_sections[c]);
          InvalidateVisual();
          return;
        }
      }
      return;
    }

    // Cell hit test
    var (c2, r2) = HitTest(pos, ComputeColumnXs());
    if (c2 < 0 || r2 < 0) return;

    var section = _sections[c2];
    var track = _tracks[r2];
    _selectedSection = section;
    _selectedTrack = track;
    _compositionService?.SelectSection(section);
    _compositionService?.SelectTrack(track);
    InvalidateVisual();
  }

  /// <summary>
  /// Each drag mode is ended in its own block. A move is committed only if the insert index differs
  /// from the start index.
  /// </summary>
  protected override void OnPointerReleased(PointerReleasedEventArgs e)
  {
    base.OnPointerReleased(e);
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

      // Indices are positions in the track list as they were when the drag started.
      if (_dragFromRow != _dragInsertRow) _projectService.MoveTrack(_dragFromRow, _dragInsertRow);
      _isDraggingTrack = false;
      _dragFromRow = -1;
      _dragInsertRow = -1;
      Cursor = Cursor.Default;
      InvalidateVisual();
    }

    if (_isDraggingSection)
    {
      e.Pointer.Capture(null);

      if (_dragFromCol != _dragInsertCol) _projectService.MoveSection(_dragFromCol, _dragInsertCol);
      _isDraggingSection = false;
      _dragFromCol = -1;
      _dragInsertCol = -1;
      Cursor = Cursor.Default;
      InvalidateVisual();
    }
  }

  /// <summary>
  /// The button rectangle is inset 2 px inside the row below the last track and matches the region
  /// OnPointerPressed treats as the add-track click.
  /// </summary>
  private void DrawAddButtons(DrawingContext ctx, double[] colX)
  {
    // Add Track - left margin below last track row
    double trackY = TrackRowsY + _tracks!.Count * RowHeight;
    var btnTrack = new Rect(2, trackY + 2, HeaderColWidth - 4, RowHeight - 4);
    ctx.FillRectangle(_hoverAddTrack ? HoverBrush : AddBtnBrush, btnTrack, 8f);
    var t2 = MakeText("+ Track", 13, SubTextBrush);
    ctx.DrawText(t2, new Point(btnTrack.X + btnTrack.Width / 2 - t2.Width / 2, btnTrack.Y + btnTrack.Height / 2 - t2.Height / 2));
  }

  /// <summary>
  /// Draws a four-segment zigzag, 8 px wide and 5 px high, with its top-left at (x, y).
  /// </summary>
  private static void DrawAutomationGlyph(DrawingContext ctx, double x, double y)
  {
    ctx.DrawLine(AutomationGlyphPen, new Point(x, y + 2.5), new Point(x + 2, y));
    ctx.DrawLine(AutomationGlyphPen, new Point(x + 2, y), new Point(x + 4, y + 5));
    ctx.DrawLine(AutomationGlyphPen, new Point(x + 4, y + 5), new Point(x + 6, y));
    ctx.DrawLine(AutomationGlyphPen, new Point(x + 6, y), new Point(x + 8, y + 2.5));
  }

  /// <summary>
  /// Paints each cell in layer order: fill, border when it has content, hover overlay unless
  /// selected, preview or empty dash, shared badge, FX badge and effect-change marker. The
  /// selection outline goes last so it sits on top.
  /// </summary>
  private void DrawCells(DrawingContext ctx, double[] colX)
  {
    for (int c = 0; c < _sections!.Count; c++)
    for (int r = 0; r < _tracks!.Count; r++)
    {
      var section = _sections[c];
      var track = _tracks[r];
      double x = colX[c] + 1;
      double y = TrackRowsY + r * RowHeight + 1;
      double w = ColWidth(c) - 2;
      double h = RowHeight - 2;
      var cell = new Rect(x, y, w, h);

      // A cell counts as empty when no placement starts at the section's start tick, or when the
      // placed pattern has no content by PatternAnalyzer.
      var (data, isShared) = GetCellData(c, section, track);
      bool empty = data is null || !HasContent(data);
      bool selected = section == _selectedSection && track == _selectedTrack;
      bool hover = _hoverCell == (c, r);

      ctx.FillRectangle(empty ? CellEmptyBrush : CellBgBrush, cell, 8f);
      if (!empty)
        ctx.DrawRectangle(null, CellBorderPen, cell, 8f);
      if (hover && !selected)
        ctx.FillRectangle(HoverOverlayBrush, cell, 8f);

      if (!empty && data is not null)
        DrawMiniPreview(ctx, data, cell);
      else
        DrawEmptyIndicator(ctx, cell);

      if (isShared)
        DrawSharedBadge(ctx, cell);

      // FX badge / effect change markers
      long sectionStartTick = _projectService.Project.SectionStartTick(section);
      // Effects and automation belong to the placement, not the pattern, so they are read from the
      // placement even when its pattern is empty.
      var placement = track.GetPlacementAt(sectionStartTick);
      if (placement is not null)
      {
        bool hasEffects = placement.Effects.Effects.Any(e => e.Enabled);
        bool hasAutomation = placement.AutomationLanes.Any(l => l.Points.Count > 0);

        if (hasEffects || hasAutomation)
          DrawFxBadge(ctx, cell, hasAutomation);

        // The marker flags where enabled effects begin: it is drawn only when the same track's
        // placement in the previous column has no enabled effect. The first column never gets one.
        if (hasEffects && c > 0)
        {
          var prev = _sections[c - 1];
          long prevTick = _projectService.Project.SectionStartTick(prev);
          var prevPlacement = track.GetPlacementAt(prevTick);
          bool prevHasEffects = prevPlacement?.Effects.Effects.Any(e => e.Enabled) ?? false;
          if (!prevHasEffects)
            DrawEffectChangeMarker(ctx, cell);
        }
      }

      if (selected)
        ctx.DrawRectangle(null, SelPen, cell.Deflate(1), 8f);
    }
  }

  /// <summary>
  /// Draws the drop line for an active drag. Moving down places the line at the bottom edge of the
  /// target row or column, and moving up at its top or left edge, matching where the item will
  /// land. Example: a track dragged from row 0 to row 2 draws at 28 + 2 * 48 + 48 = 172.
  /// </summary>
  private void DrawDragIndicator(DrawingContext ctx, double[] colX)
  {
    if (_isDraggingTrack && _dragInsertRow >= 0)
    {
      double lineY = TrackRowsY + _dragInsertRow * RowHeight;
      if (_dragInsertRow > _dragFromRow) lineY += RowHeight;
      double rightEdge = _sections!.Count > 0
        ? colX[^1] + ColWidth(_sections.Count - 1) : HeaderColWidth;
      ctx.DrawLine(SelPen, new Point(0, lineY), new Point(rightEdge, lineY));
    }

    if (_isDraggingSection && _dragInsertCol >= 0)
    {
      double lineX = _dragInsertCol < _sections!.Count
        ? colX[_dragInsertCol]
        : colX[^1] + ColWidth(_sections.Count - 1);
      if (_dragInsertCol > _dragFromCol)
        lineX = _dragInsertCol < _sections.Count
          ? colX[_dragInsertCol] + ColWidth(_dragInsertCol)
          : colX[^1] + ColWidth(_sections.Count - 1);
      double bottomY = TrackRowsY + (_tracks?.Count ?? 0) * RowHeight;
      ctx.DrawLine(SelPen, new Point(lineX, 0), new Point(lineX, bottomY));
    }
  }

  private static void DrawEffectChangeMarker(DrawingContext ctx, Rect cell)
  {
    ctx.DrawLine(EffectChangePen,
      new Point(cell.X + 1, cell.Y + 4),
      new Point(cell.X + 1, cell.Bottom - 4));
  }

  /// <summary>
  /// Calls EnsureBrushes itself because it is static and may run before anything else has built the
  /// brushes.
  /// </summary>
  private static void DrawEmptyIndicator(DrawingContext ctx, Rect cell)
  {
    EnsureBrushes();
    var indicator = KiwiStyle.MakeBrush(KiwiPalette.Overlay0);
    var ft = MakeText("─", 13, indicator);
    ctx.DrawText(ft, new Point(cell.X + cell.Width / 2 - ft.Width / 2,
                               cell.Y + cell.Height / 2 - ft.Height / 2));
  }

  /// <summary>
  /// Anchors "FX" at the cell's bottom-right corner and, when the placement has automation points,
  /// puts the zigzag glyph 12 px to its left.
  /// </summary>
  private static void DrawFxBadge(DrawingContext ctx, Rect cell, bool hasAutomation)
  {
    var badge = MakeText("FX", 9, FxBadgeBrush);
    double bx = cell.Right - badge.Width - 3;
    double by = cell.Bottom - badge.Height - 2;
    ctx.DrawText(badge, new Point(bx, by));
    if (hasAutomation) DrawAutomationGlyph(ctx, bx - 12, by + 2);
  }

  private void DrawGridLines(DrawingContext ctx, double[] colX)
  {
    // Vertical lines (dashed only when this surface owns the song structure) - edges plus
    // inter-section boundaries, but no line at the row-header/grid-start border.
    if (StructureEnabled)
    {
      // Skips the first column's left edge because the solid header border drawn at the end
      // already covers it.
      foreach (var x in colX)
      {
        if (Math.Abs(x - HeaderColWidth) < 0.5) continue;
        ctx.DrawLine(GridDashedPen, new Point(x, 0), new Point(x, Bounds.Height));
      }

      if (_sections!.Count > 0)
      {
        double rightX = colX[^1] + ColWidth(_sections.Count - 1);
        ctx.DrawLine(GridDashedPen, new Point(rightX, 0), new Point(rightX, Bounds.Height));
      }
    }

    // Horizontal lines (solid)
    ctx.DrawLine(GridPen, new Point(0, 0), new Point(Bounds.Width, 0));
    ctx.DrawLine(GridPen, new Point(0, TrackRowsY), new Point(Bounds.Width, TrackRowsY));
    // Uses <= so the line under the last track row is drawn too, closing off the add-track row.
    for (int r = 0; r <= _tracks!.Count; r++)
    {
      double y = TrackRowsY + r * RowHeight;
      ctx.DrawLine(GridPen, new Point(0, y), new Point(Bounds.Width, y));
    }

    ctx.DrawLine(GridPen, new Point(HeaderColWidth, 0), new Point(HeaderColWidth, Bounds.Height));
  }

  /// <summary>
  /// Slot times are relative to the section start, and the section length maps to the cell's inner
  /// width. Example: a slot starting at 500 of 2000 ticks in a 106 px inner width sits 26.5 px in.
  /// Blocks are at least 2 px wide, and a chord label is drawn only if it fits with 4 px to spare.
  /// </summary>
  private void DrawHarmonyMiniPreview(DrawingContext ctx, List<HarmonicSlot> slots, long sectionTicks, Rect cell)
  {
    if (sectionTicks <= 0) return;
    double innerW = cell.Width - 6, innerH = cell.Height - 6;
    foreach (var slot in slots)
    {
      // A slot that began before the section has a negative relative start, so its block starts
      // left of the cell edge.
      double x = (double)slot.StartTick / sectionTicks * innerW;
      double w = Math.Max(2, (double)slot.DurationTicks / sectionTicks * innerW - 1);
      var rect = new Rect(cell.X + 3 + x, cell.Y + 3, w, innerH);
      ctx.FillRectangle(PreviewDimBrush, rect, 6f);
      var ft = MakeText(slot.Chord.ToDisplayString(_projectService.Project.Key), 9, TextBrush);
      if (ft.Width + 4 <= w)
        ctx.DrawText(ft, new Point(rect.X + (w - ft.Width) / 2, rect.Y + (innerH - ft.Height) / 2));
    }
  }

  /// <summary>
  /// The harmony strip uses the same column x positions as the tracks, so each chord block lines up
  /// with the section it falls in.
  /// </summary>
  private void DrawHarmonyRow(DrawingContext ctx, double[] colX)
  {
    // Label
    var label = MakeText("Harmony", 11, SubTextBrush);
    ctx.DrawText(label, new Point(8, TrackRowsY / 2 - label.Height / 2));

    var slots = _projectService.Project.Chords.Slots;

    // Per-section cells with sliced chords
    for (int c = 0; c < _sections!.Count; c++)
    {
      var section = _sections[c];
      long sectionStart = _projectService.Project.SectionStartTick(section);
      long sectionEnd = sectionStart + section.LengthTicks;

      // Slice slots to this section's boundaries
      var sectionSlots = slots
        .Where(s => s.StartTick < sectionEnd && s.StartTick + s.DurationTicks > sectionStart)
        .Select(s => new HarmonicSlot(s.Chord, s.StartTick - sectionStart, s.DurationTicks))
        .ToList();

      var cell = new Rect(colX[c] + 1, 1, ColWidth(c) - 2, TrackRowsY - 2);
      bool empty = sectionSlots.Count == 0;
      ctx.FillRectangle(empty ? CellEmptyBrush : CellBgBrush, cell, 6f);

      if (!empty)
        DrawHarmonyMiniPreview(ctx, sectionSlots, section.LengthTicks, cell);
      else
        DrawEmptyIndicator(ctx, cell);
    }
  }

  private void DrawMiniPreview(DrawingContext ctx, ITrackPattern data, Rect cell)
    => PatternPreviewRenderer.Draw(ctx, data, cell, PreviewBrush, PreviewDimBrush);

  /// <summary>
  /// Shows the live playhead when the absolute tick is non-negative, otherwise the user-placed
  /// arrangement cursor; ticks past the last section map to -1 and draw nothing.
  /// </summary>
  private void DrawPlaybackCursor(DrawingContext ctx, double[] colX)
  {
    if (_sections is null || _sections.Count == 0) return;

    long absoluteTick = _compositionService.AbsolutePlayheadTick;
    long displayTick = absoluteTick >= 0 ? absoluteTick : _compositionService.ArrangementCursorTick;

    double cursorX = TickToX(displayTick, colX);
    if (cursorX < 0) return;

    KiwiStyle.DrawPlaybackCursor(ctx, cursorX, Bounds.Height, triangleAtTop: true, ArrangementCursorPen, ArrangementCursorPen.Brush);
  }

  /// <summary>
  /// Paints the header column for each track: selection tint, icon, name, the × button on hover,
  /// and a right-edge accent. The row being dragged is dimmed.
  /// </summary>
  private void DrawRowHeaders(DrawingContext ctx)
  {
    ctx.FillRectangle(HeaderBgBrush, new Rect(0, 0, HeaderColWidth, Bounds.Height));

    for (int r = 0; r < _tracks!.Count; r++)
    {
      var track = _tracks[r];
      double y = TrackRowsY + r * RowHeight;
      bool rowSelected = track == _selectedTrack;

      if (rowSelected)
        ctx.FillRectangle(SelHighlightBrush, new Rect(0, y, HeaderColWidth, RowHeight));

      bool beingDragged = _isDraggingTrack && r == _dragFromRow;
      bool rowHover = _hoverTrackRow == r;

      string icon = TypeIcon(track.Type);
      string name = track.Name;
      var iconColor = beingDragged ? PreviewDimBrush : TextBrush;
      var nameColor = beingDragged ? PreviewDimBrush : SubTextBrush;
      var iconFt = MakeText(icon, 14, iconColor);
      var nameFt = MakeText(name, 12, nameColor);

      const double btnX = 92, btnSize = 14;
      var btnRect = new Rect(btnX, y + (RowHeight - btnSize) / 2, btnSize, btnSize);
      if (rowHover && _tracks.Count > 1)
      {
        ctx.FillRectangle(DeleteBtnBrush, btnRect, 3f);
        var xText = MakeText("×", 13, TextBrush);
        ctx.DrawText(xText, new Point(btnRect.X + btnRect.Width / 2 - xText.Width / 2,
                                       btnRect.Y + btnRect.Height / 2 - xText.Height / 2));
      }

      ctx.DrawText(iconFt, new Point(8, y + RowHeight / 2 - iconFt.Height / 2));

      // The name starts at x 26, so with the × shown it has 92 - 26 = 66 px, otherwise 80. A name
      // that does not fit with 4 px to spare is not drawn at all.
      double nameMaxWidth = rowHover && _tracks.Count > 1 ? btnRect.X - 26 : MinColWidth;
      if (nameFt.Width + 4 <= nameMaxWidth)
      {
        ctx.DrawText(nameFt, new Point(26, y + RowHeight / 2 - nameFt.Height / 2));
      }

      // Selection accent (right edge bar)
      if (rowSelected)
        ctx.DrawLine(SelPen,
          new Point(HeaderColWidth - 1, y),
          new Point(HeaderColWidth - 1, y + RowHeight));
    }
  }

  private static void DrawSharedBadge(DrawingContext ctx, Rect cell)
  {
    var badge = MakeText("S", 10, SharedBadgeBrush);
    ctx.DrawText(badge, new Point(cell.Right - badge.Width - 3, cell.Y + 2));
  }

  /// <summary>
  /// Rebuilds every static brush and pen only when ThemeBrushCache.Generation differs from the
  /// value recorded at the last rebuild; the initial -1 makes the first call rebuild unless the
  /// generation itself reads -1.
  /// </summary>
  private static void EnsureBrushes()
  {
    if (_gen == ThemeBrushCache.Generation) return;
    _gen = ThemeBrushCache.Generation;
    BgBrush = KiwiStyle.MakeBrush(KiwiPalette.Base);
    HeaderBgBrush = KiwiStyle.MakeBrush(KiwiPalette.Mantle);
    CellBgBrush = KiwiStyle.MakeBrush(KiwiPalette.Surface);
    CellEmptyBrush = KiwiStyle.MakeBrush("#0B1408");
    SelHighlightBrush = KiwiStyle.MakeBrush(KiwiPalette.Primary, 0x33);
    GridLineBrush = KiwiStyle.MakeBrush(KiwiPalette.Overlay0);
    TextBrush = KiwiStyle.MakeBrush(KiwiPalette.Text);
    SubTextBrush = KiwiStyle.MakeBrush(KiwiPalette.SubText1);
    PreviewBrush = KiwiStyle.MakeBrush(KiwiPalette.Primary);
    PreviewDimBrush = KiwiStyle.MakeBrush(KiwiPalette.Primary, 0xB3); // 70% opacity
    SharedBadgeBrush = KiwiStyle.MakeBrush(KiwiPalette.Neutral, 0xD9);
    AddBtnBrush = KiwiStyle.MakeBrush(KiwiPalette.Overlay0);
    HoverBrush = KiwiStyle.MakeBrush(KiwiPalette.Hover);
    HoverOverlayBrush = KiwiStyle.MakeBrush(KiwiPalette.Hover, 0x80);
    DeleteBtnBrush = KiwiStyle.MakeBrush("#f38ba8", 0xD9); // soft red, 85% opacity
    GridPen = KiwiStyle.MakePen(KiwiPalette.Overlay0);
    GridDashedPen = new Pen(KiwiStyle.MakeBrush(KiwiPalette.Overlay0), 1,
      new DashStyle([6, 4], 0));
    CellBorderPen = new Pen(KiwiStyle.MakeBrush(KiwiPalette.Overlay0), 1);
    SelPen = KiwiStyle.MakePen(KiwiPalette.Primary, 2);
    ArrangementCursorPen = KiwiStyle.MakePen("#f9e2af", 2); // Catppuccin Mocha Yellow
    FxBadgeBrush = KiwiStyle.MakeBrush(KiwiPalette.Neutral, 0xB4);
    EffectChangePen = KiwiStyle.MakePen(KiwiPalette.Neutral, 2);
    AutomationGlyphPen = KiwiStyle.MakePen(KiwiPalette.Neutral, 1.5);
  }

  /// <summary>
  /// Returns the first column whose midpoint lies right of the pointer, else the last index.
  /// Example: with columns at 110 (width 112) and 222 (width 80), the midpoints are 166 and 262, so
  /// x = 200 yields 1 and x = 300 yields 1.
  /// </summary>
  private int FindNearestColumnInsert(double posX, double[] colX)
  {
    for (int i = 0; i < _sections!.Count; i++)
    {
      var mid = colX[i] + ColWidth(i) / 2;
      if (posX < mid)
        return i;
    }

    return _sections.Count - 1;
  }

  /// <summary>
  /// Looks up the placement starting exactly at the section's start tick on this track; its pattern
  /// is marked shared when PatternAnalyzer reports it in use across the current sections.
  /// </summary>
  private (ITrackPattern? data, bool isShared) GetCellData(int col, SectionRegion section, Track track)
  {
    long tick = _projectService.Project.SectionStartTick(section);
    var data = track.GetPlacementAt(tick)?.Pattern;
    bool shared = data is not null && IsSharedPattern(data, track);
    return (data, shared);
  }

  private static bool HasContent(ITrackPattern pattern) => PatternAnalyzer.HasContent(pattern);

  /// <summary>
  /// Maps a point to (column, row) over the track grid only; the header column, the harmony strip,
  /// the add-track row and anything right of the last column all return (-1, -1).
  /// </summary>
  private (int col, int row) HitTest(Point pos, double[] colX)
  {
    if (_sections is null || _tracks is null || pos.X < HeaderColWidth || pos.Y < TrackRowsY)
      return (-1, -1);
    int col = -1;
    for (int c = 0; c < _sections.Count; c++)
      if (pos.X >= colX[c] && pos.X < colX[c] + ColWidth(c)) { col = c; break; }
    if (col < 0) return (-1, -1);
    int row = (int)((pos.Y - TrackRowsY) / RowHeight);
    if (row < 0 || row >= _tracks.Count) return (-1, -1);
    return (col, row);
  }

  private bool IsSharedPattern(ITrackPattern data, Track track)
    => _sections is not null && PatternAnalyzer.IsSharedPattern(data, track, _sections);

  /// <summary>
  /// Uses the invariant culture and the theme's monospace font for all text, so measured widths
  /// depend only on the string and size.
  /// </summary>
  private static FormattedText MakeText(string s, double size, IBrush brush)
    => new(s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        KiwiStyle.MonoNormal, size, brush);

  /// <summary>
  /// A double tap on a track header opens the rename flyout, which redraws the surface through the
  /// InvalidateVisual callback. A double tap on a cell selects it and asks for its editor.
  /// </summary>
  private void OnDoubleTapped(object? sender, TappedEventArgs e)
  {
    if (_sections is null || _tracks is null) return;
    var pos = e.GetPosition(this);
    var colX = ComputeColumnXs();

    // Track header rename
    if (pos.X < HeaderColWidth && pos.Y >= TrackRowsY)
    {
      int row = (int)((pos.Y - TrackRowsY) / RowHeight);
      if (row >= 0 && row < _tracks.Count)
      {
        new RenameTrackFlyout(this, _tracks[row], InvalidateVisual).Show();
        return;
      }
    }

    var (col, row2) = HitTest(pos, colX);
    if (col < 0 || row2 < 0) return;
    var section = _sections[col];
    var track = _tracks[row2];
    _selectedSection = section;
    _selectedTrack = track;
    _compositionService?.SelectSection(section);
    _compositionService?.SelectTrack(track);
    OpenEditorRequested?.Invoke(section, track);
    InvalidateVisual();
  }

  /// <summary>
  /// Builds the cell menu fresh on each right-click from the cell's state at that moment; read-only
  /// tracks get no menu.
  /// </summary>
  private void ShowCellContextMenu(int col, int row)
  {
    var section = _sections![col];
    var track = _tracks![row];
    if (track.IsReadOnly) return;

    long sectionStartTick = _projectService.Project.SectionStartTick(section);
    var cellPlacement = track.GetPlacementAt(sectionStartTick);
    var data = cellPlacement?.Pattern;
    bool hasContent = data is not null && HasContent(data);

    var menu = new MenuFlyout();

    // Copy
    var copyItem = new MenuItem { Header = "Copy Notes", FontSize = 13, IsEnabled = hasContent };
    copyItem.Click += (_, _) =>
    {
      if (data is null) return;
      _clipboardPattern = data.Clone();
      _clipboardTrackType = track.Type;
    };
    menu.Items.Add(copyItem);

    // Paste
    bool canPaste = _clipboardPattern is not null && _clipboardTrackType == track.Type;
    var pasteItem = new MenuItem { Header = "Paste Notes", FontSize = 13, IsEnabled = canPaste };
    pasteItem.Click += (_, _) =>
    {
      if (_clipboardPattern is null) return;
      // Each paste clones again, so pasting twice leaves the two cells with independent patterns.
      var cloned = _clipboardPattern.Clone();

      // Update the placement in place so its Effects / AutomationLanes survive
      if (cellPlacement is not null)
        cellPlacement.Pattern = cloned;
      else
        track.AddPlacement(new PatternPlacement(cloned, sectionStartTick));

      // Recompile if this cell is the composition target
      if (_compositionService is not null
        && _compositionService.CurrentSection?.Id == section.Id
        && _compositionService.CurrentTrack == track)
      {
        _compositionService.PublishCurrentState();
      }

      InvalidateVisual();
    };
    menu.Items.Add(pasteItem);

    // Copy to all same-role sections
    if (hasContent)
    {
      var role = section.Role;
      var sameRoleSections = _sections!.Where(s => s.Role == role && s.Id != section.Id).ToList();
      if (sameRoleSections.Count > 0)
      {
        string roleName = role.ToString();
        // Pluralize
        string plural = roleName.EndsWith("s") ? roleName + "es" : roleName + "s";
        var copyAllItem = new MenuItem { Header = $"Copy to all {plural}", FontSize = 13 };
        copyAllItem.Click += (_, _) => CopyToAllRequested?.Invoke(track, section);
        menu.Items.Add(copyAllItem);
      }
    }

    menu.ShowAt(this, true);
  }

  /// <summary>
  /// Walks sections from tick 0 in list order, summing LengthTicks, and interpolates inside the
  /// section that contains the tick. Example: a first section of 1000 ticks at x 110 and 112 px
  /// wide puts tick 500 at 110 + 0.5 * 112 = 166. Negative ticks, or ticks at or past the total
  /// length, give -1.
  /// </summary>
  private double TickToX(long absoluteTick, double[] colX)
  {
    if (_sections is null || _sections.Count == 0 || absoluteTick < 0) return -1;

    long accum = 0;
    for (int i = 0; i < _sections.Count; i++)
    {
      var section = _sections[i];
      long sectionEnd = accum + section.LengthTicks;
      if (absoluteTick < sectionEnd)
      {
        long offset = absoluteTick - accum;
        return colX[i] + (double)offset / section.LengthTicks * ColWidth(i);
      }

      accum = sectionEnd;
    }

    return -1;
  }

  private static string TypeIcon(TrackType type) => PatternAnalyzer.TypeIcon(type);

  /// <summary>
  /// Inverse of TickToX: finds the column under x and scales the fraction across it by that
  /// section's tick length. Example: x = 166 in that same column gives 0 + 0.5 * 1000 = 500. Points
  /// outside every column give -1.
  /// </summary>
  private long XToTick(double x, double[] colX)
  {
    if (_sections is null || _sections.Count == 0) return -1;

    long accum = 0;
    for (int i = 0; i < _sections.Count; i++)
    {
      double cw = ColWidth(i);
      if (x >= colX[i] && x < colX[i] + cw)
      {
        double fraction = (x - colX[i]) / cw;
        return accum + (long)(fraction * _sections[i].LengthTicks);
      }

      accum += _sections[i].LengthTicks;
    }

    return -1;
  }
}
