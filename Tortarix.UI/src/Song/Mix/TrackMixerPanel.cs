/*
 * Draws a track mixer panel and turns pointer input over it into mixer actions on a
 * TrackMixerViewModel. In collapsed mode the panel is a column of track icons. In expanded mode it
 * shows one strip per track, with name, volume bar and mute/solo/FX buttons, followed by an
 * add-track button and a master-effects button. Static layout helpers compute the rectangles from
 * constants, panel width and track index, and both the draw path and the hit-test path call them.
 * Pointer handlers hit-test into a (track index, zone) pair and store hover and volume-drag state
 * on the view model. They then either change the view model directly or open flyouts and raise
 * events for work handled elsewhere.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Core.Effects;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Song.Arrangement;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Song.Mix {
   /// <summary>
   /// Right-aligned, overlay track mixer panel. Composes two layout modes
   /// (collapsed icon-column, expanded strip list) drawn imperatively in
   /// <see cref="KiwiControl{TViewModel}.Draw(DrawingContext)"/>. Two properties
   /// are set on this control itself: <see cref="Control.Width"/>
   /// (changed in <see cref="OnViewModelChanged"/>) and
   /// <see cref="InputElement.Cursor"/> (set in the pointer handlers).
   /// </summary>
   internal sealed class TrackMixerPanel : KiwiControl<TrackMixerViewModel> {
      /// <summary>
      /// Expanded-mode layout in pixels. In the 180-wide panel a strip is 180 - 2*8 = 164 wide, and
      /// each track takes 68 + 4 = 72 px vertically, so track i's strip starts at 40 + 72*i.
      /// </summary>
      private const double ExpandedWidth = 180.0;
      private const double StripHeight = 68.0;
      private const double StripPadding = 12.0;
      private const double StripSpacing = 4.0;
      private const double PanelInset = 8.0;
      private const double ButtonSize = 24.0;
      private const double ButtonSpacing = 6.0;
      private const double CogSize = 18.0;
      private const double VolumeSliderHeight = 8.0;
      private const double AddButtonHeight = 30.0;
      private const double MasterTopGap = 8.0;

      /// <summary>
      /// Collapsed-mode layout. In the 44-wide panel, 36-pixel icon cells sit at x = (44 - 36) / 2
      /// = 4 and repeat every 36 + 4 = 40 px. VolumeRowHeight also positions the button row below
      /// the volume bar in expanded strips.
      /// </summary>
      private const double CollapsedWidth = 44.0;
      private const double IconCellSize = 36.0;
      private const double ToggleHeight = 28.0;
      private const double ToggleMarginBottom = 4.0;
      private const double VolumeRowHeight = 14.0;

      /// <summary>
      /// Each brush and pen is assigned only in OnThemeChanged, so they hold null until that method
      /// has run.
      /// </summary>
      private IBrush _panelBgBrush = null!;
      private IBrush _cardBgBrush = null!;
      private IBrush _hoverBrush = null!;
      private IBrush _inputBrush = null!;
      private IBrush _textBrush = null!;
      private IBrush _subTextBrush = null!;
      private IBrush _glyphOnFillBrush = null!;
      private IBrush _volumeFilledBrush = null!;
      private IBrush _muteActiveBrush = null!;
      private IBrush _soloActiveBrush = null!;
      private IBrush _fxActiveBrush = null!;
      private IBrush _masterActiveBrush = null!;
      private IBrush _sectionFxDotBrush = null!;
      private IPen _cardBorderPen = null!;
      private Pen _addDashPen = null!;

      /// <summary>
      /// Width starts at the collapsed value whatever the view model holds; only an Expanded change
      /// notification in OnViewModelChanged switches it. Double-tap is handled through the event
      /// rather than an override.
      /// </summary>
      public TrackMixerPanel(TrackMixerViewModel vm) : base(vm) {
         Width = CollapsedWidth;
         DoubleTapped += OnDoubleTapped;
      }

      /// <summary>
      /// Requests for work this panel does not perform itself: adding, layering, unlinking or
      /// removing tracks, and opening an editor for a section and track. Listeners receive Track
      /// objects taken from VM.Tracks.
      /// </summary>
      internal event Action? AddTrackRequested;
      internal event Action<Track>? AddLayerRequested;
      internal event Action<Track>? BreakLayerLinkRequested;
      internal event Action<SectionRegion, Track>? OpenEditorRequested;
      internal event Action<Track>? RemoveTrackRequested;

      protected override void Draw(DrawingContext dc) {
         var bounds = Bounds;

         // The outline is offset half a pixel and shrunk by one so the 1-pixel border pen lands on
         // whole pixels inside the bounds. The corner radius reuses StripPadding (12).
         dc.DrawRectangle(_panelBgBrush, _cardBorderPen,
            new Rect(0.5, 0.5, bounds.Width - 1, bounds.Height - 1),
            StripPadding, StripPadding);

         // The toggle is drawn in both modes and spans the width minus the inset on each side. Its
         // arrow points left when expanded and right when collapsed, and is centered by measuring
         // the formatted text.
         Rect toggleRect = ToggleRect(bounds.Width);
         IBrush toggleBg = VM.HoverZone == HitZone.Toggle ? _hoverBrush : _cardBgBrush;
         dc.DrawRectangle(toggleBg, null, toggleRect, 8, 8);
         FormattedText arrow = new(
            VM.Expanded ? "◀" : "▶",
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            KiwiStyle.UITypeface, 15.0, _subTextBrush);
         dc.DrawText(arrow, new Point(
            toggleRect.X + (toggleRect.Width - arrow.Width) / 2.0,
            toggleRect.Y + (toggleRect.Height - arrow.Height) / 2.0));

         // The mode only chooses which body is drawn; hover and selection come from view model
         // state written by the pointer handlers.
         if (VM.Expanded) DrawExpanded(dc, bounds);
         else DrawCollapsed(dc, bounds);
      }

      private void DrawCollapsed(DrawingContext dc, Rect bounds) {
         double startY = TrackStartY();
         var tracks = VM.Tracks;

         for (int i = 0; i < tracks.Count; i++) {
            var track = tracks[i];
            // Selection compares by reference, so only the very object in VM.SelectedTrack is
            // marked; hover compares by list index.
            bool isSelected = ReferenceEquals(track, VM.SelectedTrack);
            bool isHover = i == VM.HoverTrackIndex;
            Rect cell = CollapsedCellRect(bounds.Width, startY, i);

            if (isHover) {
               dc.DrawRectangle(_hoverBrush, null, cell, 8, 8);
            }

            if (isSelected) {
               // DrawSelectionBar receives only a height, so the origin is moved down to the
               // cell's top. X stays 0, so the bar is placed relative to the panel's left edge,
               // not the cell's.
               using (dc.PushTransform(Matrix.CreateTranslation(0, cell.Y))) {
                  KiwiStyle.DrawSelectionBar(dc, cell.Height);
               }
            }

            // Deflating by 6 on each side leaves a 24-pixel icon inside the 36-pixel cell.
            Rect iconRect = cell.Deflate(6);
            IBrush iconBrush = isSelected ? _textBrush : _subTextBrush;
            KiwiStyle.DrawTrackIcon(dc, track.Type, iconRect, iconBrush);
         }

         // The add cell takes the slot after the last track; with no tracks it takes slot 0 at y =
         // 40. Its fill is null unless hovered, leaving only the dashed outline.
         Rect addCell = CollapsedCellRect(bounds.Width, startY, tracks.Count);
         IBrush? addBg = VM.HoverZone == HitZone.AddTrack ? _hoverBrush : null;
         dc.DrawRectangle(addBg, _addDashPen, addCell, 8, 8);
         FormattedText plus = new(
            "+",
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            KiwiStyle.UITypeface, CogSize, _subTextBrush);
         dc.DrawText(plus, new Point(
            addCell.X + (addCell.Width - plus.Width) / 2.0,
            addCell.Y + (addCell.Height - plus.Height) / 2.0));
      }

      private void DrawExpanded(DrawingContext dc, Rect bounds) {
         double startY = TrackStartY();
         var tracks = VM.Tracks;

         // Static (non-hover) border Pen lives in _cardBorderPen rebuilt in
         // OnThemeChanged. Hover background only varies by Brush, so all
         // strips share one Pen and hover changes only the fill Brush.
         for (int i = 0; i < tracks.Count; i++) {
            var track = tracks[i];
            Rect strip = ExpandedStripRect(bounds.Width, startY, i);
            bool isSelected = ReferenceEquals(track, VM.SelectedTrack);
            bool isHover = i == VM.HoverTrackIndex;

            // Hover swaps only the fill brush; every strip shares the same border pen.
            IBrush stripBg = isHover ? _hoverBrush : _cardBgBrush;
            dc.DrawRectangle(stripBg, _cardBorderPen, strip,
               StripPadding, StripPadding);

            if (isSelected) {
               // Unlike collapsed mode, the translation includes strip.X, so the bar lines up with
               // the strip's own left edge.
               using (dc.PushTransform(Matrix.CreateTranslation(strip.X, strip.Y))) {
                  KiwiStyle.DrawSelectionBar(dc, strip.Height);
               }
            }

            // Row 1: track name (left) + settings cog (right)
            var (innerX, innerW) = StripInner(strip);
            // StripInner gives innerX = strip.X + 12 and innerW = strip.Width - 24: for a 164-wide
            // strip at x = 8, innerX = 20 and innerW = 140. The 4-pixel top offset matches innerY
            // in HitTestExpanded and the name row in OnDoubleTapped.
            double nameY = strip.Y + 4.0;

            FormattedText nameText = new(
               track.Name,
               CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
               KiwiStyle.NormalTypeface, 15.0, _textBrush);
            double iconSize = 16.0;
            // The 16-pixel icon is vertically centered on the measured name text, and the name
            // starts 4 px to its right at innerX + 20.
            double iconY = nameY + (nameText.Height - iconSize) / 2.0;
            KiwiStyle.DrawTrackIcon(dc, track.Type,
               new Rect(innerX, iconY, iconSize, iconSize),
               isSelected ? _textBrush : _subTextBrush);
            dc.DrawText(nameText, new Point(innerX + iconSize + 4.0, nameY));

            // The cog is right-aligned in the inner area: with innerX 20 and innerW 140 it spans x
            // 142 to 160.
            double cogX = innerX + innerW - CogSize;
            double cogY = nameY + (nameText.Height - CogSize) / 2.0;
            // The cog highlights only when this strip is hovered and the zone is Settings.
            // HoverZone alone is not enough because it does not say which strip is hovered.
            IBrush cogBrush = isHover && VM.HoverZone == HitZone.Settings
               ? _textBrush : _subTextBrush;
            FormattedText cog = new(
               "⚙",
               CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
               KiwiStyle.NormalTypeface, CogSize, cogBrush);
            dc.DrawText(cog, new Point(
               cogX + (CogSize - cog.Width) / 2.0,
               cogY + (CogSize - cog.Height) / 2.0));

            // The drawn rows below the name start at the measured text height plus 2.
            // HitTestExpanded places the same rows after a fixed 17-pixel name row instead.
            nameY += nameText.Height + 2.0;

            // Rows 2–3: volume slider → mute/solo/FX
            double volumeY = nameY;
            double buttonY = nameY + VolumeRowHeight;

            // The same helper feeds HitTestExpanded, so the slider and button rectangles are
            // computed one way for both paths.
            var (volR, muteR, soloR, fxR) = ControlRects(innerX, innerW, volumeY, buttonY);

            // Volume slider base
            dc.DrawRectangle(_inputBrush, null, volR, 4, 4);

            // The filled width scales the whole inner width by the clamped volume: innerW 140 at
            // volume 0.5 gives 70 px. A zero width is skipped rather than drawn as an empty
            // rounded rectangle.
            double filledW = SliderWidth(innerW) * Math.Clamp(track.Volume, 0f, 1f);
            if (filledW > 0.0) {
               dc.DrawRectangle(_volumeFilledBrush, null,
                  new Rect(volR.X, volR.Y, filledW, VolumeSliderHeight), 4, 4);
            }

            // Mute button
            IBrush muteBg = track.Muted ? _muteActiveBrush :
               (isHover && VM.HoverZone == HitZone.Mute ? _hoverBrush : _inputBrush);
            // The active state beats hover: a muted track keeps its fill while hovered, and its
            // glyph switches to the fixed on-fill brush. Solo and FX follow the same rule.
            IBrush muteGlyph = track.Muted ? _glyphOnFillBrush : _subTextBrush;
            dc.DrawRectangle(muteBg, null, muteR, 8, 8);
            // Each glyph is centered in its ButtonSize square by measuring the text; S and FX do
            // the same.
            FormattedText mText = new(
               "M",
               CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
               KiwiStyle.UITypeface, 13.0, muteGlyph);
            dc.DrawText(mText, new Point(
               muteR.X + (ButtonSize - mText.Width) / 2.0,
               muteR.Y + (ButtonSize - mText.Height) / 2.0));

            // Solo button
            IBrush soloBg = track.Solo ? _soloActiveBrush :
               (isHover && VM.HoverZone == HitZone.Solo ? _hoverBrush : _inputBrush);
            IBrush soloGlyph = track.Solo ? _glyphOnFillBrush : _subTextBrush;
            dc.DrawRectangle(soloBg, null, soloR, 8, 8);
            FormattedText sText = new(
               "S",
               CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
               KiwiStyle.UITypeface, 13.0, soloGlyph);
            dc.DrawText(sText, new Point(
               soloR.X + (ButtonSize - sText.Width) / 2.0,
               soloR.Y + (ButtonSize - sText.Height) / 2.0));

            // FX button
            bool hasEffects = track.EffectStore.Chain.Effects.Any(e => e.Enabled && e.Slot.GetLevel() == EffectLevel.Instrument);
            // FX lights up only when the track chain holds an enabled effect whose slot is at
            // instrument level. Disabled effects, or effects at other levels, leave it unlit.
            IBrush fxBg = hasEffects ? _fxActiveBrush :
               (isHover && VM.HoverZone == HitZone.Effects ? _hoverBrush : _inputBrush);
            IBrush fxGlyph = hasEffects ? _glyphOnFillBrush : _subTextBrush;
            dc.DrawRectangle(fxBg, null, fxR, 8, 8);
            FormattedText fText = new(
               "FX",
               CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
               KiwiStyle.UITypeface, 10.0, fxGlyph);
            dc.DrawText(fText, new Point(
               fxR.X + (ButtonSize - fText.Width) / 2.0,
               fxR.Y + (ButtonSize - fText.Height) / 2.0));

            // Section FX indicator: small dot above FX button if this track has
            // section effects in the current section region.
            var region = VM.CurrentSection;
            // The dot needs a current section. It looks at the track placement covering the
            // section's start tick, and any enabled effect there counts. With no placement at that
            // tick, no dot is drawn.
            if (region is not null) {
               long sectionStart = VM.SectionStartTick(region);
               var placement = track.GetPlacementAt(sectionStart);
               bool hasSectionFx = placement is not null && placement.Effects.Effects.Any(e => e.Enabled);
               if (hasSectionFx) {
                  dc.DrawEllipse(_sectionFxDotBrush, null,
                     new Point(fxR.Right - 2.0, fxR.Y + 2.0), 2.5, 2.5);
               }
            }
         }

         // "+ Add Track" button
         Rect addRect = ExpandedAddRect(bounds.Width, startY, tracks.Count);
         // The expanded add button uses the same hover-only fill and dashed outline as the
         // collapsed add cell.
         IBrush? addBg = VM.HoverZone == HitZone.AddTrack ? _hoverBrush : null;
         dc.DrawRectangle(addBg, _addDashPen, addRect, 8, 8);
         FormattedText plusText = new(
            "+ Add Track",
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            KiwiStyle.UITypeface, 13.0, _subTextBrush);
         dc.DrawText(plusText, new Point(
            addRect.X + (addRect.Width - plusText.Width) / 2.0,
            addRect.Y + (addRect.Height - plusText.Height) / 2.0));

         // Master strip
         Rect masterRect = ExpandedMasterRect(bounds.Width, startY, tracks.Count);
         // Master FX counts enabled effects at any level, and its active fill takes precedence
         // over hover.
         bool hasMasterFx = VM.MasterEffects.Chain.Effects.Any(e => e.Enabled);
         IBrush masterBg = hasMasterFx ? _masterActiveBrush :
            VM.HoverZone == HitZone.MasterEffects ? _hoverBrush : _cardBgBrush;
         dc.DrawRectangle(masterBg, _cardBorderPen, masterRect, StripPadding, StripPadding);
         FormattedText masterText = new(
            "⚙ Master FX",
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            KiwiStyle.UITypeface, 13.0, hasMasterFx ? _textBrush : _subTextBrush);
         dc.DrawText(masterText, new Point(
            masterRect.X + (masterRect.Width - masterText.Width) / 2.0,
            masterRect.Y + (masterRect.Height - masterText.Height) / 2.0));
      }

      // ---------------------------------------------------------------------
      // Layout helpers
      // ---------------------------------------------------------------------

      private static Rect ToggleRect(double boundsW) =>
         new(PanelInset, PanelInset, boundsW - PanelInset * 2, ToggleHeight);

      /// <summary>
      /// Tracks start below the toggle at 8 + 28 + 4 = 40 in both modes.
      /// </summary>
      private static double TrackStartY() =>
         PanelInset + ToggleHeight + ToggleMarginBottom;

      /// <summary>
      /// Cell i starts at startY + 40*i. Passing the track count as the index yields the add cell.
      /// </summary>
      private static Rect CollapsedCellRect(double boundsW, double startY, int index) =>
         new((boundsW - IconCellSize) / 2.0,
             startY + index * (IconCellSize + StripSpacing),
             IconCellSize, IconCellSize);

      // Shared child-row layout for drawing and hit testing an expanded strip.
      // Rects are in panel coordinates.
      private static (Rect Volume, Rect Mute, Rect Solo, Rect Fx) ControlRects(
         double innerX, double innerW, double volumeY, double buttonY) {
         // The 8-pixel bar is centered in the 14-pixel row, (14 - 8) / 2 = 3 px below volumeY, and
         // spans the full inner width.
         var volR = new Rect(innerX, volumeY + (VolumeRowHeight - VolumeSliderHeight) / 2.0,
            innerW, VolumeSliderHeight);
         // Centered button layout from constants:
         // ButtonSize=24 / ButtonSpacing=6 row width = 24*3 + 6*2 = 84.
         double totalButtonW = ButtonSize * 3.0 + ButtonSpacing * 2.0;
         // With innerW 140 the row starts 28 px after innerX, so mute, solo and FX begin at
         // offsets 28, 58 and 88.
         double buttonsStartX = innerX + (innerW - totalButtonW) / 2.0;
         var muteR = new Rect(buttonsStartX, buttonY, ButtonSize, ButtonSize);
         var soloR = new Rect(buttonsStartX + ButtonSize + ButtonSpacing, buttonY, ButtonSize, ButtonSize);
         var fxR = new Rect(buttonsStartX + (ButtonSize + ButtonSpacing) * 2.0, buttonY, ButtonSize, ButtonSize);
         return (volR, muteR, soloR, fxR);
      }

      /// <summary>
      /// Both the fill drawing in DrawExpanded and the drag-to-volume conversion in the pointer
      /// handlers take the slider span from here.
      /// </summary>
      private static double SliderWidth(double innerW) => innerW;

      /// <summary>
      /// Strip i's top is startY + 72*i; width is the panel width minus the inset on both sides.
      /// </summary>
      private static Rect ExpandedStripRect(double boundsW, double startY, int index) =>
         new(PanelInset, startY + index * (StripHeight + StripSpacing), boundsW - PanelInset * 2, StripHeight);

      /// <summary>
      /// The add button follows the last strip: with two tracks it starts at 40 + 2*72 = 184 and is
      /// 30 tall.
      /// </summary>
      private static Rect ExpandedAddRect(double boundsW, double startY, int trackCount) =>
         new(PanelInset, startY + trackCount * (StripHeight + StripSpacing),
            boundsW - PanelInset * 2, AddButtonHeight);

      /// <summary>
      /// The master strip sits StripSpacing plus MasterTopGap below the add button: with two
      /// tracks, 184 + 30 + 4 + 8 = 226, and it is the same height as the add button.
      /// </summary>
      private static Rect ExpandedMasterRect(double boundsW, double startY, int trackCount) =>
         new(PanelInset, startY + trackCount * (StripHeight + StripSpacing) + AddButtonHeight + StripSpacing + MasterTopGap,
            boundsW - PanelInset * 2, AddButtonHeight);

      // ---------------------------------------------------------------------
      // Hit testing
      // ---------------------------------------------------------------------

      // Inner content area of a strip: left padding inset, width reduced so
      // the contents stay inside the rounded strip card.
      private static (double InnerX, double InnerW) StripInner(Rect strip) =>
         (strip.X + StripPadding, strip.Width - ButtonSize);

      /// <summary>
      /// Panel-level zones (toggle, add, master, none) come back with index -1; only zones inside a
      /// track carry its index. The toggle is checked first in either mode.
      /// </summary>
      private (int TrackIndex, HitZone Zone) HitTest(Point pos) {
         Rect toggleRect = ToggleRect(Bounds.Width);
         if (toggleRect.Contains(pos)) return (-1, HitZone.Toggle);

         double startY = TrackStartY();
         if (VM.Expanded) return HitTestExpanded(pos, startY);
         return HitTestCollapsed(pos, startY);
      }

      /// <summary>
      /// Collapsed mode yields only Toggle, Strip, AddTrack or None, so a press on an icon reaches
      /// the default branch and selects the track.
      /// </summary>
      private (int TrackIndex, HitZone Zone) HitTestCollapsed(Point pos, double startY) {
         var tracks = VM.Tracks;
         for (int i = 0; i < tracks.Count; i++) {
            Rect cell = CollapsedCellRect(Bounds.Width, startY, i);
            if (cell.Contains(pos)) return (i, HitZone.Strip);
         }

         Rect addCell = CollapsedCellRect(Bounds.Width, startY, tracks.Count);
         if (addCell.Contains(pos)) return (-1, HitZone.AddTrack);

         return (-1, HitZone.None);
      }

      /// <summary>
      /// The first strip containing the point decides the result, and the 4-pixel gaps keep strips
      /// from overlapping. Inside a strip, checks run cog, name, volume, mute, solo, then FX, and
      /// the first match wins.
      /// </summary>
      private (int TrackIndex, HitZone Zone) HitTestExpanded(Point pos, double startY) {
         var tracks = VM.Tracks;
         for (int i = 0; i < tracks.Count; i++) {
            Rect strip = ExpandedStripRect(Bounds.Width, startY, i);
            if (!strip.Contains(pos)) continue;

            var (innerX, innerW) = StripInner(strip);
            double innerY = strip.Y + 4.0;

            // Cog button (right-aligned inside padding, in name row)
            double rowH = 17.0;
            double cogX = innerX + innerW - CogSize;
            // The cog target is 18 wide and a fixed 17 tall, starting at the strip's inner top.
            Rect cogRect = new(cogX, innerY, CogSize, rowH);
            if (cogRect.Contains(pos)) return (i, HitZone.Settings);

            // Instrument name row (left portion of name row)
            Rect nameRect = new(innerX, innerY, innerW - CogSize, rowH);
            // The name target stops where the cog begins and includes the track icon.
            if (nameRect.Contains(pos)) return (i, HitZone.InstrumentSettings);

            // The control rows are placed after this fixed 17-pixel step rather than the measured
            // text height used in drawing.
            innerY += rowH;

            double volumeY = innerY;
            double buttonY = innerY + VolumeRowHeight;
            var (volRect, muteRect, soloRect, fxRect) =
               ControlRects(innerX, innerW, volumeY, buttonY);

            // Volume slider hit-test retains a small vertical pad (centered
            // 8px bar in a 14px row) so the drag target stays usable.
            if (volRect.Inflate(new Thickness(0, 2)).Contains(pos)) return (i, HitZone.Volume);
            if (muteRect.Contains(pos)) return (i, HitZone.Mute);
            if (soloRect.Contains(pos)) return (i, HitZone.Solo);
            if (fxRect.Contains(pos)) return (i, HitZone.Effects);
            // Padding and gaps between controls fall through to Strip, which a press treats as
            // selecting the track.
            return (i, HitZone.Strip);
         }

         // Add and master are tested only after no strip matched, using the same rectangles as
         // drawing.
         Rect addRect = ExpandedAddRect(Bounds.Width, startY, tracks.Count);
         if (addRect.Contains(pos)) return (-1, HitZone.AddTrack);

         Rect masterRect = ExpandedMasterRect(Bounds.Width, startY, tracks.Count);
         if (masterRect.Contains(pos)) return (-1, HitZone.MasterEffects);

         return (-1, HitZone.None);
      }

      // ---------------------------------------------------------------------
      // Pointer handling
      // ---------------------------------------------------------------------

      protected override void OnPointerExited(PointerEventArgs e) {
         base.OnPointerExited(e);
         // Leaving the panel clears hover so no strip stays highlighted. Volume-drag state is left
         // for OnPointerReleased to clear.
         VM.HoverTrackIndex = -1;
         VM.HoverZone = HitZone.None;
         Cursor = Cursor.Default;
      }

      protected override void OnPointerMoved(PointerEventArgs e) {
         base.OnPointerMoved(e);
         // Positions are in panel coordinates, the same space the layout helpers use.
         var pos = e.GetPosition(this);

         // While dragging, only the x position matters and hover is not updated. If the stored
         // index no longer fits the track list, the move falls through to normal hover handling.
         if (VM.DraggingVolume && VM.DraggingTrackIndex >= 0 &&
            VM.DraggingTrackIndex < VM.Tracks.Count) {
            double startY = TrackStartY();
            var strip = ExpandedStripRect(Bounds.Width, startY, VM.DraggingTrackIndex);
            var (innerX, innerW) = StripInner(strip);
            double sliderX = innerX;
            double sliderW = SliderWidth(innerW);
            // Example: innerX 20 and innerW 140 with the pointer at x = 90 gives t = 0.5. Points
            // left of 20 clamp to 0, and points right of 160 clamp to 1.
            double t = Math.Clamp((pos.X - sliderX) / sliderW, 0.0, 1.0);
            VM.SetVolume(VM.Tracks[VM.DraggingTrackIndex], (float)t);
            return;
         }

         var (trackIndex, zone) = HitTest(pos);
         // Hover and cursor are written only when the track or zone changes, so moving within one
         // zone does not rewrite view model state.
         if (trackIndex != VM.HoverTrackIndex || zone != VM.HoverZone) {
            VM.HoverTrackIndex = trackIndex;
            VM.HoverZone = zone;
            // The volume zone gets a horizontal resize cursor, every other zone a hand, and empty
            // space the default cursor.
            Cursor = zone == HitZone.Volume ? new Cursor(StandardCursorType.SizeWestEast) :
               zone != HitZone.None ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
         }
      }

      protected override void OnPointerPressed(PointerPressedEventArgs e) {
         base.OnPointerPressed(e);
         var pos = e.GetPosition(this);
         var (trackIndex, zone) = HitTest(pos);

         // Panel-level zones are handled before the index check because they carry -1; a press on
         // empty space (None, -1) stops at that check.
         if (zone == HitZone.Toggle) { VM.ToggleExpanded(); return; }
         if (zone == HitZone.AddTrack) { AddTrackRequested?.Invoke(); return; }
         if (zone == HitZone.MasterEffects) {
            new MasterEffectsFlyout(this, VM.MasterEffects, VM.EffectService, VM.CompositionService)
               .Show();
            return;
         }
         if (trackIndex < 0 || trackIndex >= VM.Tracks.Count) return;

         var track = VM.Tracks[trackIndex];
         switch (zone) {
            case HitZone.Settings:
               // Add-layer is offered only for tracks that are not layer-derived and whose type
               // ProjectService reports as layerable. Break-link is offered only for layer-derived
               // tracks. The other callback is passed as null.
               System.Action? layerAction = track.Derivation is not LayerDerivation && ProjectService.IsLayerableType(track.Type) ?
                  () => AddLayerRequested?.Invoke(track) : null;
               System.Action? breakAction = track.Derivation is LayerDerivation ?
                  () => BreakLayerLinkRequested?.Invoke(track) : null;
               new RenameTrackFlyout(this, track, InvalidateVisual,
                  onDelete: () => RemoveTrackRequested?.Invoke(track),
                  onAddLayer: layerAction,
                  onBreakLayerLink: breakAction).Show();
               break;
            // A press on the name area selects the track and requests its editor, the same as the
            // default branch.
            case HitZone.InstrumentSettings:
               SelectTrack(track);
               break;
            case HitZone.Mute:
               VM.ToggleMute(track);
               break;
            case HitZone.Solo:
               VM.ToggleSolo(track);
               break;
            case HitZone.Effects:
               new TrackEffectsFlyout(this, track, VM.EffectService, InvalidateVisual)
                  .Show();
               break;
            // Capturing the pointer keeps later move and release events coming to this panel
            // outside its bounds. The volume jumps to the pressed x at once, using the same
            // mapping as OnPointerMoved.
            case HitZone.Volume:
               VM.DraggingVolume = true;
               VM.DraggingTrackIndex = trackIndex;
               e.Pointer.Capture(this);
               var strip = ExpandedStripRect(Bounds.Width, TrackStartY(), trackIndex);
               var (innerX, innerW) = StripInner(strip);
               double sliderX = innerX;
               double sliderW = SliderWidth(innerW);
               double t = Math.Clamp((pos.X - sliderX) / sliderW, 0.0, 1.0);
               VM.SetVolume(track, (float)t);
               break;
            // Reached by Strip hits in either mode, which select the track and request its editor.
            default:
               SelectTrack(track);
               break;
         }
      }

      protected override void OnPointerReleased(PointerReleasedEventArgs e) {
         base.OnPointerReleased(e);
         // Only a drag started in OnPointerPressed is ended here; capture is then released with
         // Capture(null).
         if (VM.DraggingVolume) {
            VM.DraggingVolume = false;
            VM.DraggingTrackIndex = -1;
            e.Pointer.Capture(null);
         }
      }

      /// <summary>
      /// Double tap acts only in expanded mode. Its name row spans the full inner width, including
      /// the cog area, and is 17 tall; a double tap elsewhere in a strip does nothing.
      /// </summary>
      private void OnDoubleTapped(object? sender, TappedEventArgs e) {
         if (!VM.Expanded) return;

         var pos = e.GetPosition(this);
         double startY = TrackStartY();
         var tracks = VM.Tracks;
         for (int i = 0; i < tracks.Count; i++) {
            Rect strip = ExpandedStripRect(Bounds.Width, startY, i);
            if (!strip.Contains(pos)) continue;

            // Only the name row of the strip opens the rename flyout.
            var (innerX, innerW) = StripInner(strip);
            Rect nameRow = new(innerX, strip.Y + 4.0, innerW, 17.0);
            if (!nameRow.Contains(pos)) return;

            // The flyout opened here offers delete but no layer options, unlike the cog path. The
            // delete callback reads tracks[i] when it is invoked, not when the flyout opens.
            new RenameTrackFlyout(this, tracks[i], InvalidateVisual,
               onDelete: () => RemoveTrackRequested?.Invoke(tracks[i]),
               onAddLayer: null,
               onBreakLayerLink: null).Show();
            // Marking the event handled keeps the double tap from being processed further up the
            // routed event chain.
            e.Handled = true;
            return;
         }
      }

      /// <summary>
      /// Selection updates the view model first, then raises OpenEditorRequested with
      /// VM.CurrentSection as read at that moment.
      /// </summary>
      private void SelectTrack(Track track) {
         VM.SelectTrack(track);
         OpenEditorRequested?.Invoke(VM.CurrentSection, track);
      }

      // ---------------------------------------------------------------------
      // Theming
      // ---------------------------------------------------------------------

      protected override void OnThemeChanged() {
         // Every brush and pen is rebuilt from the active palette, except the on-fill glyph brush,
         // which is black in every theme. The add outline dashes 4 px on and 3 px off.
         _panelBgBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface, 204);
         _cardBgBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.SurfaceRaised);
         _hoverBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Hover);
         _inputBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Input);
         _textBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary);
         _subTextBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
         _glyphOnFillBrush = Brushes.Black;
         _volumeFilledBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
         _muteActiveBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Poor);
         _soloActiveBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Neutral);
         _fxActiveBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
         _masterActiveBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.AccentDim);
         _sectionFxDotBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Neutral);
         _cardBorderPen = KiwiStyle.MakePen(KiwiPalette.Active.Border, 1.0);
         _addDashPen = new Pen(KiwiStyle.MakeBrush(KiwiPalette.Active.Border), 1.0) {
            DashStyle = new DashStyle(new double[] { 4, 3 }, 0)
         };
      }

      protected override void OnViewModelChanged(string? propertyName) {
         // Only an Expanded change resizes the panel; every notification, including that one, is
         // then passed to the base handler.
         if (propertyName == nameof(TrackMixerViewModel.Expanded)) {
            Width = VM.Expanded ? ExpandedWidth : CollapsedWidth;
         }
         base.OnViewModelChanged(propertyName);
      }
   }

}
