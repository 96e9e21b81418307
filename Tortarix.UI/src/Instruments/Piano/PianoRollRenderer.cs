/*
 * Paints one frame of a piano-roll editor onto an Avalonia DrawingContext: key rows coloured by
 * key membership, a hint band and the instrument range, then overlays, notes, cursors and section
 * markers. Render is the single entry point. It first refreshes the static theme brushes, then
 * calls the private Draw helpers in a fixed back-to-front order, so later layers cover earlier
 * ones. Each helper converts ticks and MIDI numbers through the supplied PianoRollViewport, where
 * higher notes sit higher on screen, and skips rows or lines outside the visible grid. Brushes are
 * static and shared by all instances, while the display toggles belong to each instance and are
 * read during every Render.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Tortarix.Generative.Grading;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Style;
using Tortarix.Theory.Scales;

namespace Tortarix.UI.Instruments.Piano;

public sealed class PianoRollRenderer
{
    /// <summary>
    /// Each renderer owns its note renderer, and Render copies ShowEffects into it on every frame,
    /// so changing that property takes effect on the next draw.
    /// </summary>
    private readonly NoteRenderer _noteRenderer = new();

    /// <summary>
    /// Playable MIDI range of the current instrument; (-1, -1) disables it.
    /// Rows outside the range are dimmed and the "Instrument range" text is shown.
    /// </summary>
    public (int Low, int High) PlayableRange { get; set; } = (-1, -1);

    /// <summary>When true, out-of-scale keys are hidden (mode toggle, default on).</summary>
    public bool ScaleFocusMode { get; set; } = true;

    /// <summary>When false, the note renderer's effects are skipped.</summary>
    public bool ShowEffects { get; set; } = true;

    /// <summary>When false, grid rows use plain key colouring without scale or hint-band tints.</summary>
    public bool ShowGuides { get; set; } = true;

    // ── Cached brushes ──────────────────────────────────────────────────
    private static int _gen = -1;
    /// <summary>
    /// Static and shared by every renderer, these are assigned only inside EnsureOverlayBrushes and
    /// EnsureRowBrushes. The null! initialisers mean none may be used before EnsureBrushes has run,
    /// which is why Render calls it first.
    /// </summary>
    private static IBrush GridBrush = null!, BarBrush = null!;
    private static IPen PlayheadPen = null!;
    private static IBrush PlaybackCursorBrush = null!;
    private static IPen QuarterPen = null!, SixteenthPen = null!;
    private static IBrush NoteNameBrush = null!;
    private static IBrush NavCursorFill = null!;
    private static IPen NavCursorPen = null!;
    /// <summary>
    /// Indexed by midi % 12, with MIDI pitch class 0 as C. True marks the five black keys at
    /// indices 1, 3, 6, 8 and 10.
    /// </summary>
    private static readonly bool[] BlackKeyMap =
        { false, true, false, true, false, false, true, false, true, false, true, false };
    private static IPen OutOfRangeGridPen = null!;
    private static IBrush SnapIndicatorBrush = null!, SectionEndBrush = null!;
    private static IPen SectionEndBorderPen = null!;
    private static IBrush SectionEndTextBrush = null!;
    private static IPen ClipEndPen = null!;
    private static IBrush RangeLabelBrush = null!;
    private static IBrush PianoShadowGradient = null!;
    private static readonly Typeface LegendTypeface = new(FontFamily.Default);

    /// <summary>
    /// Brushes for the 18-pixel phrase strip drawn by DrawPhraseRoles across the top of the grid.
    /// </summary>
    private static IBrush PhraseBandBg = null!, PhraseBandText = null!;
    private static IBrush PhraseBandPeakBg = null!, PhraseBandResolveBg = null!;
    private static IPen PhraseBandDivider = null!;
    /// <summary>
    /// Row fills picked by SelectRowAppearance. Plain is used with guides off, Far outside the hint
    /// band and Hint inside it, and the Scale variants for in-key rows.
    /// </summary>
    private static IBrush PlainWhiteBrush = null!, PlainBlackBrush = null!;
    private static IBrush FarWhiteBrush = null!, FarBlackBrush = null!;
    private static IBrush FarScaleWhiteBrush = null!, FarScaleBlackBrush = null!;
    private static IBrush HintWhiteBrush = null!, HintBlackBrush = null!;
    private static IBrush HintScaleWhiteBrush = null!, HintScaleBlackBrush = null!;
    private static IBrush OutOfRangeBrush = null!;
    private static IBrush ScaleFocusDimBrush = null!;
    /// <summary>
    /// Opaque fills used by DrawHarmonicChordTint for chord tones and other scale tones.
    /// </summary>
    private static IBrush ChordToneBrush = null!, ScaleToneBrush = null!;

    public void Render(DrawingContext ctx, Size bounds, PianoRollViewport vp,
        Pattern? pattern, long sectionLengthTicks,
        long? sectionEndTick, long gridLengthTicks, MusicalKey currentKey,
        PianoRollInteraction interaction,
        OverlayRenderData overlay = default,
        long playheadTick = -1, long insertCursorTick = 0,
        long playbackCursorTick = 0,
        IReadOnlyList<NoteEvent>? ghostNotes = null,
        long drawDuration = 0,
        IReadOnlyList<NoteEvent>? previewNotes = null)
    {
        // The three Ensure calls must run before any drawing. Each one rebuilds its brushes only
        // after the theme generation changes.
        EnsureBrushes();
        NoteRenderer.EnsureBrushes();
        GenreOverlayColors.EnsureBrushes();
        _noteRenderer.ShowEffects = ShowEffects;
        // Height of the note grid only. The beat ruler below it is left out, and every layer below
        // uses this value as its bottom edge.
        double gridHeight = vp.GridHeight(bounds);

        // A new opaque black or white fill is made each frame. The translucent row brushes and the
        // chord-tint colours, which are pre-blended against this same colour, rely on it lying
        // underneath.
        ctx.FillRectangle(new SolidColorBrush(KiwiPalette.IsDark ? Colors.Black : Colors.White), new Rect(0, 0, bounds.Width, bounds.Height));

        // Clip to grid area (excludes beat ruler at bottom)
        using var gridClip = ctx.PushClip(new Rect(0, 0, bounds.Width, gridHeight));

        // Rows go down first so every later layer covers them. The 16-pixel shadow rectangle
        // matches the absolute end point of PianoShadowGradient.
        DrawGridRows(ctx, vp, currentKey, bounds.Width, gridHeight, overlay.HintOctave);
        ctx.FillRectangle(PianoShadowGradient, new Rect(0, 0, 16, gridHeight));
        // Only Low is tested, so a range of (-1, -1) turns off both these labels and the row
        // dimming in DrawGridRows.
        if (PlayableRange.Low >= 0)
            DrawRangeLabels(ctx, vp, bounds.Width, gridHeight);
        if (interaction.SnapIndicatorMidi is { } snapMidi)
            DrawSnapIndicator(ctx, vp, snapMidi, bounds.Width, gridHeight);
        if (overlay.ShowMelodyTint)
            DrawHarmonicChordTint(ctx, vp, gridHeight, bounds.Width, overlay, sectionLengthTicks);
        // Needs both a previous note and a positive leap. A LastMidiNote of -1 or a leap of 0
        // skips the comfort zone.
        if (overlay.ShowDensityRange && overlay.LastMidiNote >= 0 && overlay.MaxLeapSemitones > 0)
            DrawDensityRangeHints(ctx, vp, bounds.Width, gridHeight, overlay.LastMidiNote, overlay.MaxLeapSemitones);
        if (ghostNotes is { Count: > 0 })
            _noteRenderer.DrawGhostNotes(ctx, vp, ghostNotes, gridHeight);
        if (previewNotes is { Count: > 0 })
            _noteRenderer.DrawPreviewNotes(ctx, vp, previewNotes, gridHeight);

        if (pattern is not null)
        {
            // Beat lines span the full grid area beyond the section end.
            DrawBeatLines(ctx, vp, Math.Max(sectionLengthTicks, gridLengthTicks), gridHeight);
            // Notes are drawn after the beat lines so the lines never cross over them.
            _noteRenderer.DrawNotes(ctx, vp, pattern, gridHeight, interaction);
            // Grade overlays drawn after notes so the tint sits on top
            // of the already-rendered notes.
            var gradeForOverlay = overlay.Grade;
            if (gradeForOverlay is not null)
                _noteRenderer.DrawGradeTint(ctx, vp, pattern, gradeForOverlay, gridHeight);
            // The hover label appears only when both the note and its text are present.
            if (overlay.GradeHoverNote is {} hoverNote && overlay.GradeHoverText is {} hoverText)
                _noteRenderer.DrawGradeHoverLabel(ctx, vp, hoverNote, hoverText, bounds, gridHeight);
        }

        // Candidates sit above notes and grade tints. IsDefaultOrEmpty also covers a default
        // ImmutableArray, for which Length cannot be read.
        if (!overlay.Candidates.IsDefaultOrEmpty)
            _noteRenderer.DrawCandidateNotes(ctx, vp, overlay.Candidates, overlay.HoveredCandidate, gridHeight);

        // The navigation cursor needs both a tick and a pitch. drawDuration sets its width.
        if (interaction.NavCursorTick is { } navTick && interaction.NavCursorMidi is { } navMidi)
            DrawNavCursor(ctx, vp, navTick, navMidi, drawDuration, gridHeight);

        // The playback cursor is always passed to its helper, which hides it when off-screen. The
        // playhead is drawn only for a non-negative tick, so the default of -1 hides it.
        DrawPlaybackCursor(ctx, vp, playbackCursorTick, gridHeight);

        if (playheadTick >= 0)
            DrawPlayhead(ctx, vp, playheadTick, gridHeight);

        // Phrase roles are drawn near the end so the top strip covers notes and cursors.
        if (!overlay.PhraseRoles.IsDefaultOrEmpty && overlay.PhraseLengthTicks > 0)
            DrawPhraseRoles(ctx, vp, overlay.PhraseRoles, overlay.PhraseLengthTicks, sectionLengthTicks, bounds.Width);

        if (pattern is not null)
        {
            // A known section end darkens everything after it. Without one, only a thin line marks
            // the pattern's own length. Both stay inside the grid clip pushed above, which lasts
            // until Render returns.
            if (sectionEndTick is { } secEnd)
                DrawSectionEndOverlay(ctx, vp, secEnd, bounds.Width, gridHeight);
            else
                DrawClipEndLine(ctx, vp, pattern.LengthTicks, gridHeight);
        }
    }

    /// <summary>
    /// Mixes each channel linearly: alpha 0 gives bg and alpha 1 gives fg. For example, bg 255 and
    /// fg 80 at 0.12 give 255 × 0.88 + 80 × 0.12 = 234. The result is always fully opaque, and the
    /// byte cast truncates fractions.
    /// </summary>
    private static Color Blend(Color bg, Color fg, double alpha)
    {
        double inv = 1.0 - alpha;
        return Color.FromRgb(
            (byte)(bg.R * inv + fg.R * alpha),
            (byte)(bg.G * inv + fg.G * alpha),
            (byte)(bg.B * inv + fg.B * alpha));
    }

    /// <summary>
    /// Walks every sixteenth from tick 0 through lengthTicks inclusive and draws one vertical line
    /// each time. A negative length draws nothing.
    /// </summary>
    private void DrawBeatLines(DrawingContext ctx, PianoRollViewport vp,
        long lengthTicks, double gridHeight)
    {
        const long beat = SequencerClock.QuarterNote;
        long bar = SequencerClock.TicksPerBar;
        const long sixteenth = SequencerClock.SixteenthNote;

        for (long t = 0; t <= lengthTicks; t += sixteenth)
        {
            double x = vp.TickToX(t);
            // Skips lines left of the view or more than 4000 pixels to the right. The limit is a
            // fixed pixel count, not the bounds width.
            if (x < 0 || x > 4000) continue;

            // Bar is tested before beat because every bar start is also a beat start. Bar lines
            // get a new 1.5-pixel pen on each call, while beat and sixteenth lines reuse the
            // cached pens.
            bool isBar = t % bar == 0;
            bool isBeat = t % beat == 0;
            ctx.DrawLine(
                isBar ? new Pen(BarBrush, 1.5) : isBeat ? QuarterPen : SixteenthPen,
                new Point(x, 0), new Point(x, gridHeight));
        }
    }

    private static void DrawCursorLegend(DrawingContext ctx, Size bounds, double gridHeight,
        long drawDuration)
    {
        const double fontSize = 11;
        double y = gridHeight - 18;
        double x = bounds.Width - 10;

        // "▼ Playback" triangle label
        var playbackFt = new FormattedText("▼ Playback",
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, LegendTypeface, fontSize,
            PlaybackCursorBrush);
        x -= playbackFt.Width;
        ctx.DrawText(playbackFt, new Point(x, y));

        // Duration indicator
        if (drawDuration > 0)
        {
            string durLabel = "♪ " + DurationLabel(drawDuration);
            var durFt = new FormattedText(durLabel,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, LegendTypeface, fontSize,
                NoteNameBrush);
            x -= durFt.Width + 14;
            ctx.DrawText(durFt, new Point(x, y));
        }
    }

    /// <summary>
    /// Shades every row reachable from the last note within the leap limit. For example, last note
    /// 60 and leap 7 give rows 53 through 67, clamped to the lowest and highest visible keys.
    /// </summary>
    private static void DrawDensityRangeHints(DrawingContext ctx, PianoRollViewport vp,
        double totalWidth, double gridHeight, int lastMidiNote, int maxLeapSemitones)
    {
        // Comfort zone: lastMidiNote ± maxLeapSemitones, clamped to visible range.
        int lowAllowed = Math.Max(lastMidiNote - maxLeapSemitones, vp.LowestMidi);
        int highAllowed = Math.Min(lastMidiNote + maxLeapSemitones, vp.LowestMidi + vp.KeyCount - 1);

        // Y coordinates for the top (highAllowed) and bottom (lowAllowed+1) boundaries.
        // Screen Y decreases as MIDI increases.
        double topY = vp.MidiToY(highAllowed);
        // Adding RowHeight moves the edge to the bottom of the lowAllowed row, so that row is
        // included in the zone.
        double botY = vp.MidiToY(lowAllowed) + vp.RowHeight;

        var zone = new Rect(0, topY, totalWidth, botY - topY);
        ctx.FillRectangle(GenreOverlayColors.ComfortZoneBrush, zone);

        // Boundary lines.
        ctx.DrawLine(GenreOverlayColors.ComfortZonePen, new Point(0, topY), new Point(totalWidth, topY));
        ctx.DrawLine(GenreOverlayColors.ComfortZonePen, new Point(0, botY), new Point(totalWidth, botY));
    }

    /// <summary>
    /// Draws one full-width strip per key. Inside it, the fill order is row colour, optional scale
    /// tint, out-of-range dimming and then the top grid line.
    /// </summary>
    private void DrawGridRows(DrawingContext ctx, PianoRollViewport vp,
        MusicalKey currentKey, double totalWidth, double gridHeight, int hintOctave = 4)
    {
        var gridPen = new Pen(GridBrush, 0.5);

        var hint = ResolveHintBand(currentKey, hintOctave);
        bool guides = ShowGuides;

        for (int i = 0; i < vp.KeyCount; i++)
        {
            // Row i counts down from the top key. For example, with LowestMidi 21 and 88 keys, row
            // 0 is MIDI 108 and row 87 is MIDI 21.
            int midi = vp.LowestMidi + (vp.KeyCount - 1 - i);
            double y = i * vp.RowHeight - vp.ScrollY;
            // Rows wholly above or below the visible grid are skipped, and no brush work is done
            // for them.
            if (y + vp.RowHeight < 0 || y > gridHeight) continue;
            var row = new Rect(0, y, totalWidth, vp.RowHeight);
            bool isBlack = BlackKeyMap[midi % 12];

            var app = SelectRowAppearance(midi, isBlack, currentKey, hint, guides);
            ctx.FillRectangle(app.Row, row);
            if (app.ScaleTint is { } tint)
                ctx.FillRectangle(tint, row);

            // Rows outside the playable range get a crust wash on top of their normal colouring,
            // plus a fainter grid line.
            bool outOfRange = PlayableRange.Low >= 0 && (midi < PlayableRange.Low || midi > PlayableRange.High);
            if (outOfRange)
                ctx.FillRectangle(OutOfRangeBrush, row);
            ctx.DrawLine(outOfRange ? OutOfRangeGridPen : gridPen, new Point(0, y), new Point(totalWidth, y));
        }
    }

    /// <summary>
    /// Computes the 12-row hint band for the key's root at a given octave.
    /// Roots above F start one octave lower so the band stays near the hint octave.
    /// </summary>
    private static HintBand ResolveHintBand(MusicalKey? currentKey, int hintOctave)
    {
        // The band starts at the key root in the hint octave, using the MIDI convention that
        // (octave + 1) × 12 is that octave's C. A null key is treated as root 0.
        int rootOffset = currentKey is not null ? (int)currentKey.Scale.Root : 0;
        // Roots 6 to 11 drop one octave. With hint octave 4, root G (7) becomes -5 and the band is
        // 55 to 66, while root D (2) gives 62 to 73. So the band always starts within 6 semitones
        // below or 5 semitones above that octave's C.
        if (rootOffset > 5) rootOffset -= 12;
        int low = (hintOctave + 1) * 12 + rootOffset;
        return new HintBand(low, low + 11);
    }

    /// <summary>
    /// Resolves the row's fill + optional scale-tint from its midi position, key membership,
    /// and guides/focus toggles. Guides-off mode and scale-focus mode take precedence
    /// over the positional colour.
    /// </summary>
    private RowAppearance SelectRowAppearance(int midi, bool isBlack,
        MusicalKey? currentKey, HintBand hint, bool guidesOn)
    {
        // Checks apply in this order: guides off, then scale focus, then hint band, then far rows.
        // The first match wins.
        if (!guidesOn)
            return new RowAppearance(isBlack ? PlainBlackBrush : PlainWhiteBrush, null);

        var pc = (PitchClass)(midi % 12);
        bool inKey = currentKey is not null && currentKey.Scale.Contains(pc);

        // ScaleFocusDimBrush has zero alpha, so out-of-key rows show only the background and get
        // no hint-band colour.
        if (ScaleFocusMode && currentKey is not null && !inKey)
            return new RowAppearance(ScaleFocusDimBrush, null);

        // With scale focus off, out-of-key rows inside the band still get the weaker Hint fill.
        // In-key rows get the stronger HintScale fill.
        if (midi >= hint.Low && midi <= hint.High)
        {
            var inside = inKey
                ? (isBlack ? HintScaleBlackBrush : HintScaleWhiteBrush)
                : (isBlack ? HintBlackBrush : HintWhiteBrush);
            return new RowAppearance(inside, null);
        }

        // Outside the band, only in-key rows receive the faint second tint on top of the crust
        // fill.
        var fill = isBlack ? FarBlackBrush : FarWhiteBrush;
        var tint = inKey ? (isBlack ? FarScaleBlackBrush : FarScaleWhiteBrush) : null;
        return new RowAppearance(fill, tint);
    }

    /// <summary>
    /// When ScaleTint is not null, DrawGridRows paints it over Row. Only far, in-key rows set it.
    /// </summary>
    private readonly record struct RowAppearance(IBrush Row, IBrush? ScaleTint);
    private readonly record struct HintBand(int Low, int High);

    private static void DrawHarmonicChordTint(
        DrawingContext ctx, PianoRollViewport vp, double gridHeight, double totalWidth,
        OverlayRenderData overlay,
        long patternLengthTicks)
    {
        // Nothing is drawn without a scale, even if a chord progression is present.
        var scale = overlay.Scale;
        if (scale is null) return;

        // Resolve band low/high for column extent — same formula as ResolveHintBand.
        int rootOffset = (int)scale.Root;
        if (rootOffset > 5) rootOffset -= 12;
        int hintOctave = overlay.HintOctave;
        int bandLow = (hintOctave + 1) * 12 + rootOffset;
        // The tinted column reaches 5 semitones past the 12-note band on each side. For example,
        // bandLow 55 covers 50 to 71 before clamping to the visible keys.
        int columnLow = Math.Max(bandLow - 5, vp.LowestMidi);
        int columnHigh = Math.Min(bandLow + 11 + 5, vp.LowestMidi + vp.KeyCount - 1);

        var slots = overlay.ChordProgression;
        if (slots is null || slots.Count == 0)
            return;

        for (int s = 0; s < slots.Count; s++)
        {
            var slot = slots[s];
            double slotX = vp.TickToX(slot.StartTick);
            double slotW = vp.TickWidthToPixels(slot.DurationTicks);
            // Chord slots lying wholly outside the horizontal view are skipped.
            if (slotX + slotW <= 0 || slotX >= totalWidth) continue;

            // Only in-scale rows are tinted. A row whose pitch class is also in the current chord
            // gets the green chord-tone fill instead of the yellow scale-tone fill. Both fills are
            // opaque, so they cover the row colouring under them.
            var chordPitchClasses = slot.Chord.PitchClasses();
            for (int midi = columnLow; midi <= columnHigh; midi++)
            {
                var pc = (PitchClass)(midi % 12);
                if (!scale.Contains(pc)) continue;

                double rowTop = (vp.LowestMidi + vp.KeyCount - 1 - midi) * vp.RowHeight - vp.ScrollY;
                if (rowTop + vp.RowHeight < 0 || rowTop > gridHeight) continue;

                var brush = chordPitchClasses.Contains(pc) ? ChordToneBrush : ScaleToneBrush;
                ctx.FillRectangle(brush, new Rect(slotX, rowTop, slotW, vp.RowHeight));
            }
        }
    }

    private static void DrawNavCursor(DrawingContext ctx, PianoRollViewport vp,
        long tick, int midiNote, long drawDuration, double gridHeight)
    {
        // The width never drops below 6 pixels, so a zero or tiny drawDuration still leaves a
        // visible cursor.
        double w = Math.Max(vp.TickWidthToPixels(drawDuration), 6);
        // Inset by 1 pixel at the top and bottom, so the dashed outline stays inside the note row.
        var rect = new Rect(
            vp.TickToX(tick),
            vp.MidiToY(midiNote) + 1,
            w, vp.RowHeight - 2);

        // Skip if completely off-screen
        if (rect.Right < 0 || rect.Left > 4000) return;
        if (rect.Bottom < 0 || rect.Top > gridHeight) return;

        ctx.FillRectangle(NavCursorFill, rect);
        ctx.DrawRectangle(NavCursorPen, rect);
    }

    private static void DrawPhraseRoles(DrawingContext ctx, PianoRollViewport vp,
        System.Collections.Immutable.ImmutableArray<string> roles, long phraseLengthTicks,
        long patternLengthTicks, double totalWidth)
    {
        if (roles.Length == 0 || phraseLengthTicks <= 0) return;
        // Integer division splits each phrase evenly. For example, 1920 ticks and 3 roles give
        // 640-tick slots, and any remainder at the phrase end gets no slot.
        long slotTicks = phraseLengthTicks / roles.Length;
        if (slotTicks <= 0) return;

        // Section boundary on screen — band stops here, siblings past it get no band.
        double boundaryX = vp.TickToX(patternLengthTicks);
        double refStart = vp.TickToX(0);
        double clipLeft = Math.Max(0, refStart);
        double clipRight = Math.Min(totalWidth, boundaryX);
        // Returns when the section lies wholly off-screen, including the case of a zero-length
        // section.
        if (clipRight <= clipLeft) return;

        // Clear band across full visible extent before pills.
        ctx.FillRectangle(PhraseBandBg, new Rect(clipLeft, 0, clipRight - clipLeft, 18));

        // The role list repeats once per phrase across the whole section. The last cell is cut at
        // the section end.
        for (long phrase = 0; phrase < patternLengthTicks; phrase += phraseLengthTicks)
        {
            for (int slot = 0; slot < roles.Length; slot++)
            {
                long startTick = phrase + slot * slotTicks;
                if (startTick >= patternLengthTicks) break;
                long endTick = Math.Min(startTick + slotTicks, patternLengthTicks);
                double x1 = vp.TickToX(startTick);
                double x2 = vp.TickToX(endTick);
                if (x2 <= 0 || x1 >= totalWidth) continue;

                string role = roles[slot];
                if (string.IsNullOrEmpty(role)) continue;
                // Only Peak and Resolve get a coloured pill. Other roles show as text on the plain
                // strip.
                IBrush? bg = role switch
                {
                    "Peak" => PhraseBandPeakBg,
                    "Resolve" => PhraseBandResolveBg,
                    _ => null,
                };
                if (bg is not null)
                    ctx.FillRectangle(bg, new Rect(x1, 0, x2 - x1, 18));

                var ft = new FormattedText(role,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, LegendTypeface, 11, PhraseBandText);
                double cellW = x2 - x1;
                // Text is drawn centred only when it fits with 6 pixels to spare. Narrow cells
                // keep their colour but no label.
                if (ft.Width + 6 <= cellW)
                {
                    double textX = x1 + (cellW - ft.Width) / 2;
                    double textY = (18 - ft.Height) / 2;
                    ctx.DrawText(ft, new Point(textX, textY));
                }
            }
        }

        // Bottom divider clipped to visible extent.
        ctx.DrawLine(PhraseBandDivider, new Point(clipLeft, 18), new Point(clipRight, 18));
    }

    private static void DrawPlaybackCursor(DrawingContext ctx, PianoRollViewport vp,
        long tick, double height)
    {
        double x = vp.TickToX(tick);
        if (x < 0 || x > 4000) return;
        // Drawing is left to KiwiStyle. This helper only converts the tick and drops cursors
        // off-screen.
        KiwiStyle.DrawPlaybackCursor(ctx, x, height);
    }

    private static void DrawPlayhead(DrawingContext ctx, PianoRollViewport vp,
        long tick, double height)
    {
        double x = vp.TickToX(tick);
        if (x < 0 || x > 4000) return;
        // The playhead is a plain vertical line using the cached 2-pixel pen.
        ctx.DrawLine(PlayheadPen, new Point(x, 0), new Point(x, height));
    }

    private void DrawRangeLabels(DrawingContext ctx, PianoRollViewport vp,
        double totalWidth, double gridHeight)
    {
        int rangeLow = PlayableRange.Low;
        int rangeHigh = PlayableRange.High;

        // One label is built and then placed in whichever unplayable areas, above or below, are
        // tall enough to hold it.
        string label = "Instrument range: " +
            Note.NameFromMidi(rangeLow) + " – " + Note.NameFromMidi(rangeHigh);

        // Scales with row height within 10 to 16 points. For example, a 12-pixel row gives 13.2.
        double fontSize = Math.Clamp(vp.RowHeight * 1.1, 10, 16);
        var ft = new FormattedText(label,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, LegendTypeface, fontSize, RangeLabelBrush);

        // Top boundary: highest playable note row on screen
        double topRowY = (vp.LowestMidi + vp.KeyCount - 1 - rangeHigh) * vp.RowHeight - vp.ScrollY;
        double topBottom = Math.Max(0, Math.Min(topRowY, gridHeight));
        // Text appears only if that region is taller than the text plus 8 pixels. It is centred
        // vertically within the region.
        if (topBottom > ft.Height + 8)
        {
            double y = (0 + topBottom - ft.Height) / 2;
            ctx.DrawText(ft, new Point((totalWidth - ft.Width) / 2, y));
        }

        // Bottom boundary: first unplayable note row on screen
        double botRowY = (vp.LowestMidi + vp.KeyCount - 1 - rangeLow + 1) * vp.RowHeight - vp.ScrollY;
        double botTop = Math.Min(gridHeight, Math.Max(botRowY, 0));
        if (gridHeight - botTop > ft.Height + 8)
        {
            double y = (botTop + gridHeight - ft.Height) / 2;
            ctx.DrawText(ft, new Point((totalWidth - ft.Width) / 2, y));
        }
    }

    // ── Clip end boundary line ────────────────────────────────────────

    private static void DrawClipEndLine(DrawingContext ctx, PianoRollViewport vp,
        long clipEndTick, double gridHeight)
    {
        double x = vp.TickToX(clipEndTick);
        // The line is dropped when it falls at or left of the grid's left edge.
        if (x <= 0) return;

        ctx.DrawLine(ClipEndPen, new Point(x, 0), new Point(x, gridHeight));
    }

    // ── Section-end overlay (darken everything beyond the loop point) ─

    private static void DrawSectionEndOverlay(DrawingContext ctx, PianoRollViewport vp,
        long sectionEndTick, double boundsWidth, double gridHeight)
    {
        double x = vp.TickToX(sectionEndTick);
        // Past this check, some part of the view lies beyond the loop point.
        if (x >= boundsWidth) return; // viewport is entirely within the section

        // Vertical line at the loop point
        if (x > 0)
            ctx.DrawLine(SectionEndBorderPen, new Point(x, 0), new Point(x, gridHeight));

        // Semi-transparent overlay from loop point to the right
        double overlayStart = Math.Max(x, 0);
        double overlayWidth = boundsWidth - overlayStart;
        if (overlayWidth <= 0) return;
        ctx.FillRectangle(SectionEndBrush, new Rect(overlayStart, 0, overlayWidth, gridHeight));

        // "Next section" label, rotated 30° counter-clockwise and centred in overlay
        double fontSize = Math.Min(gridHeight * 0.12, 42);
        if (fontSize < 10) return;

        var ft = new FormattedText("Next section",
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, LegendTypeface, fontSize, SectionEndTextBrush);

        double cx = overlayStart + overlayWidth / 2;
        double cy = gridHeight / 2;
        double radians = -30.0 * (Math.PI / 180.0);

        // The transforms apply left to right. The first moves the text centre to the origin, the
        // second rotates around it, and the last moves it to the overlay centre. The transform
        // lasts until the method returns.
        using var _ = ctx.PushTransform(
            Matrix.CreateTranslation(-ft.Width / 2, -ft.Height / 2)
            * Matrix.CreateRotation(radians)
            * Matrix.CreateTranslation(cx, cy));

        ctx.DrawText(ft, new Point(0, 0));
    }

    private static void DrawSnapIndicator(DrawingContext ctx, PianoRollViewport vp,
        int midi, double totalWidth, double gridHeight)
    {
        // Same row-top formula as DrawGridRows. The indicated pitch's whole row is washed green,
        // but only when it is visible.
        double y = (vp.LowestMidi + vp.KeyCount - 1 - midi) * vp.RowHeight - vp.ScrollY;
        if (y + vp.RowHeight < 0 || y > gridHeight) return;
        ctx.FillRectangle(SnapIndicatorBrush, new Rect(0, y, totalWidth, vp.RowHeight));
    }

    /// <summary>
    /// Maps exact tick counts to note names. Any other length shows its raw tick count, so 360
    /// becomes "360t".
    /// </summary>
    private static string DurationLabel(long ticks) => ticks switch
    {
        120 => "1/16",
        240 => "1/8",
        480 => "1/4",
        960 => "1/2",
        1920 => "1",
        _ => $"{ticks}t"
    };

    private static void EnsureBrushes()
    {
        // The static _gen starts at -1, so the first call rebuilds unless the cache reports that
        // same value. After that, brushes are rebuilt only when ThemeBrushCache.Generation
        // changes.
        if (_gen == ThemeBrushCache.Generation) return;
        _gen = ThemeBrushCache.Generation;

        EnsureRowBrushes();
        EnsureOverlayBrushes();
    }

    private static void EnsureOverlayBrushes()
    {
        var overlay1 = Color.Parse(KiwiPalette.Overlay1);
        var crust = Color.Parse(KiwiPalette.Crust);

        GridBrush = new SolidColorBrush(overlay1);
        BarBrush = new SolidColorBrush(overlay1, 0.85);
        QuarterPen = new Pen(new SolidColorBrush(overlay1, 0.8));
        SixteenthPen = new Pen(new SolidColorBrush(overlay1, 0.4));
        OutOfRangeGridPen = new Pen(new SolidColorBrush(overlay1, 0.3), 0.5);
        PlayheadPen = KiwiStyle.MakePen(KiwiPalette.Poor, 2);
        PlaybackCursorBrush = KiwiStyle.MakeBrush(KiwiPalette.Neutral);
        NoteNameBrush = KiwiStyle.MakeBrush(KiwiPalette.Text);
        // The navigation cursor colours are fixed ARGB values and do not follow the palette.
        NavCursorFill = new SolidColorBrush(Color.FromArgb(30, 60, 210, 245));
        NavCursorPen = new Pen(new SolidColorBrush(Color.FromArgb(140, 60, 210, 245)),
            1, new DashStyle([4, 3], 0));
        SnapIndicatorBrush = new SolidColorBrush(Color.Parse(KiwiPalette.Good), 0.3);
        SectionEndBrush = new SolidColorBrush(crust, 0.55);
        SectionEndBorderPen = new Pen(KiwiStyle.MakeBrush(KiwiPalette.Overlay1), 3);
        SectionEndTextBrush = new SolidColorBrush(Color.Parse(KiwiPalette.Active.TextSecondary), 0.35);
        ClipEndPen = new Pen(new SolidColorBrush(Color.Parse(KiwiPalette.Overlay1), 0.45));
        RangeLabelBrush = new SolidColorBrush(Color.Parse(KiwiPalette.Active.TextSecondary), 0.5);
        PhraseBandBg = new SolidColorBrush(crust, 0.55);
        PhraseBandDivider = new Pen(new SolidColorBrush(overlay1, 0.5));
        PhraseBandText = new SolidColorBrush(Color.Parse(KiwiPalette.SubText1));
        PhraseBandPeakBg = new SolidColorBrush(Color.Parse(KiwiPalette.Good), 0.3);
        PhraseBandResolveBg = new SolidColorBrush(Color.Parse(KiwiPalette.Neutral), 0.18);
        // Absolute points from 0 to 16 pixels match the rectangle filled in Render. The gradient
        // fades from alpha 90 black to fully transparent.
        PianoShadowGradient = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Absolute),
            EndPoint = new RelativePoint(16, 0, RelativeUnit.Absolute),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(90, 0, 0, 0), 0),
                new GradientStop(Color.FromArgb(0, 0, 0, 0), 1),
            }
        };
    }

    private static void EnsureRowBrushes()
    {
        var crust = Color.Parse(KiwiPalette.Crust);
        var fretboard = Color.Parse(KiwiPalette.Fretboard);

        // Plain and Far use identical values, so guides-off rows look like far rows without their
        // scale tint.
        PlainWhiteBrush = new SolidColorBrush(crust, 0.45);
        PlainBlackBrush = new SolidColorBrush(crust, 0.35);
        FarWhiteBrush = new SolidColorBrush(crust, 0.45);
        FarBlackBrush = new SolidColorBrush(crust, 0.35);
        FarScaleWhiteBrush = new SolidColorBrush(fretboard, 0.08);
        FarScaleBlackBrush = new SolidColorBrush(fretboard, 0.06);
        HintWhiteBrush = new SolidColorBrush(fretboard, 0.20);
        HintBlackBrush = new SolidColorBrush(fretboard, 0.15);
        HintScaleWhiteBrush = new SolidColorBrush(fretboard, 0.35);
        HintScaleBlackBrush = new SolidColorBrush(fretboard, 0.30);
        OutOfRangeBrush = new SolidColorBrush(crust, 0.30);
        // With zero alpha this brush paints nothing, leaving only Render's background visible.
        ScaleFocusDimBrush = new SolidColorBrush(crust, 0);

        // This colour matches Render's background fill. Blending against it here lets the chord
        // and scale tints be fully opaque yet look the same as a 12% wash over that background.
        var white = KiwiPalette.IsDark ? Colors.Black : Colors.White;
        ChordToneBrush = new SolidColorBrush(Blend(white, Color.FromRgb(80, 250, 60), 0.12), 1.0);
        ScaleToneBrush = new SolidColorBrush(Blend(white, Color.FromRgb(255, 255, 40), 0.12), 1.0);
    }

    /// <summary>
    /// Fills each in-scale row from bandLow to bandHigh, between x and x + w, with the given tint.
    /// Rows outside the visible grid are skipped.
    /// </summary>
    private static void TintScaleRows(DrawingContext ctx, PianoRollViewport vp,
        double gridHeight, Scale scale, int bandLow, int bandHigh,
        double x, double w, IBrush tint)
    {
        for (int midi = bandLow; midi <= bandHigh; midi++)
        {
            var pc = (PitchClass)(midi % 12);
            if (!scale.Contains(pc)) continue;
            double y = (vp.LowestMidi + vp.KeyCount - 1 - midi) * vp.RowHeight - vp.ScrollY;
            if (y + vp.RowHeight < 0 || y > gridHeight) continue;
            ctx.FillRectangle(tint, new Rect(x, y, w, vp.RowHeight));
        }
    }
}
