/*
 * Draws the note layers of a piano roll grid onto an Avalonia DrawingContext: the pattern's own
 * notes, ghost notes, melody suggestion candidates, grade strips with a hover panel, and dashed
 * preview notes. Most draw methods turn a note into a rectangle with PianoRollViewport.NoteRect
 * and skip notes outside the viewport's key range or outside the visible area. They then paint
 * with brushes and pens held in static fields, which EnsureBrushes rebuilds whenever
 * ThemeBrushCache.Generation changes. DrawNotes reads the current PianoRollInteraction to show
 * drag, resize and selection-rectangle previews. It also uses each note's index in pattern.Events
 * to look up effect overrides and lock state.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Theme;
using Tortarix.Generative.Grading;
using Tortarix.UI.Harmony.Melody;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;

namespace Tortarix.UI.Instruments.Piano;

public sealed class NoteRenderer
{
    /// <summary>
    /// Shared typeface for the small in-note texts: the lock glyph, candidate labels and preview
    /// note names. The grade hover label builds its own default typeface instead.
    /// </summary>
    private static readonly Typeface NoteLabelTypeface =
        new(FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);

    // Lazy caches — initialised on first Draw() call so resource lookup works correctly.
    private static int                     _gen = -1;
    /// <summary>
    /// Every brush and pen field below stays null until EnsureBrushes assigns it. The draw methods
    /// call EnsureBrushes first and then dereference these fields with '!'. Because the fields are
    /// static, all NoteRenderer instances share one set and one generation stamp.
    /// </summary>
    private static IPen?                   NoteOutlinePen;
    private static IPen?                   SelectedNoteOutlinePen;
    private static IPen?                   HandlePen;
    private static IBrush?                 GhostNoteBrush;
    private static IPen?                   GhostNoteOutlinePen;
    private static IBrush?                 MovingGhostBrush;
    private static IPen?                   MovingPreviewPen;
    private static IBrush[]?               VelocityBrushes;
    private static IBrush?                 NoteFillBrush;
    private static IBrush?                 SelectionRectFill;
    private static IPen?                   SelectionRectPen;
    private static IBrush?                 HumanizeBrush;
    private static IPen?                   HumanizeOutlinePen;
    private static IBrush?                 PreviewNoteBrush;
    private static IPen?                   PreviewNoteOutlinePen;
    private static IBrush?                 PreviewLabelBrush;
    private static IBrush?                 CandidateGoodFill;
    private static IBrush?                 CandidateNeutralFill;
    private static IBrush?                 CandidatePoorFill;
    private static IPen?                   CandidateGoodOutline;
    private static IPen?                   CandidateNeutralOutline;
    private static IPen?                   CandidatePoorOutline;
    private static IPen?                   CandidateHoverOutline;
    private static IBrush?                 CandidateLabelBrush;
    private static IBrush?                 CandidateLabelBackgroundBrush;
    private static IBrush?                 CandidateLabelHoverBackgroundBrush;
    private static IBrush?                 CandidateRestHintBrush;
    private static IPen?                   CandidateRestHintOutline;
    private static IBrush?                 EffectShapeBrush;
    private static IBrush?                 EffectColorBrush;
    private static IBrush?                 EffectSpaceBrush;
    private static IBrush?                 EffectCharacterBrush;
    private static IBrush?                 LockedOverlayBrush;
    private static IPen?                   LockedOutlinePen;

    /// <summary>
    /// When true, DrawNotes also paints a humanization overlay for each note that is not being
    /// dragged.
    /// </summary>
    public bool ShowEffects { get; set; }

    /// <summary>
    /// Draws notes from another source as faint outlines behind the pattern. The whole set is
    /// shifted by a whole number of octaves so that it sits near the middle of the visible keys. A
    /// note whose shifted pitch falls outside the viewport's key range is skipped rather than
    /// clamped.
    /// </summary>
    public void DrawGhostNotes(DrawingContext ctx, PianoRollViewport vp,
        IReadOnlyList<NoteEvent> ghostNotes, double gridHeight)
    {
        EnsureBrushes();
        // The offset is computed once for the whole set, so the intervals between ghost notes are
        // kept. See ComputeGhostOctaveOffset for a worked example.
        int offset = ComputeGhostOctaveOffset(vp, ghostNotes, gridHeight);
        foreach (var n in ghostNotes)
        {
            int displayMidi = n.MidiNote + offset;
            if (displayMidi < vp.LowestMidi || displayMidi >= vp.LowestMidi + vp.KeyCount) continue;
            var r = vp.NoteRect(n.StartTick, n.DurationTicks, displayMidi);
            // Same culling test as the other draw methods: the note is skipped if it lies fully
            // left of x = 0, starts right of x = 4000, or lies fully above or below the grid.
            if (r.Right < 0 || r.Left > 4000 || r.Bottom < 0 || r.Top > gridHeight) continue;
            ctx.FillRectangle(GhostNoteBrush!, r, 6f);
            ctx.DrawRectangle(null, GhostNoteOutlinePen!, r, 6, 6);
        }
    }

    /// <summary>
    /// Paints every pattern note in its key range, using the interaction state to change how some
    /// notes look. The note being moved is drawn as a hollow ghost at its old place. The note being
    /// resized uses the preview duration. Other notes get a velocity glow, a fill, an outline,
    /// effect markers, a lock overlay and a resize handle. The move preview and the selection
    /// rectangle are painted after the loop, so they sit on top of every note.
    /// </summary>
    public void DrawNotes(DrawingContext ctx, PianoRollViewport vp, Pattern pattern, double gridHeight,
        PianoRollInteraction interaction)
    {
        EnsureBrushes();
        var selected       = interaction.SelectedNotes;
        var isDragging     = interaction.Mode == InteractionMode.Moving;

        // The loop keeps the index because the effect layer and the lock state are both looked up
        // by a note's position in pattern.Events.
        for (int noteIdx = 0; noteIdx < pattern.Events.Count; noteIdx++)
        {
            var n = pattern.Events[noteIdx];
            var midi = n.MidiNote;
            if (midi < vp.LowestMidi || midi >= vp.LowestMidi + vp.KeyCount) continue;

            long dur = n.DurationTicks;
            float vel = n.Velocity;
            // Equality with InteractionNote is how the dragged or resized note is recognised. Two
            // events that compare equal would therefore both be treated as the dragged note.
            bool isDraggedNote = isDragging && n.Equals(interaction.InteractionNote);

            // Apply resize preview duration for the note being resized
            if (interaction.Mode == InteractionMode.Resizing && n.Equals(interaction.InteractionNote))
            {
                dur = interaction.PreviewDuration;
            }

            var r = vp.NoteRect(n.StartTick, dur, midi);
            // Skip off-screen notes
            if (r.Right < 0 || r.Left > 4000 || r.Bottom < 0 || r.Top > gridHeight) continue;

            if (isDraggedNote)
            {
                ctx.DrawRectangle(MovingGhostBrush!, null, r, 6, 6);
                ctx.DrawRectangle(null, GhostNoteOutlinePen!, r, 6, 6);
            }
            else
            {
                bool isSelected = selected.Contains(n);

                // Velocity glow: soft outer halo colored by velocity
                var glowRect = r.Inflate(2);
                // The cast holds because CreateVelocityBrushes only builds SolidColorBrush
                // instances. The glow keeps that velocity color but uses a fixed alpha of 70.
                var velColor = ((SolidColorBrush)GetVelocityBrush(vel)).Color;
                var dimGlow = Avalonia.Media.Color.FromArgb(
                    70, velColor.R, velColor.G, velColor.B);
                ctx.DrawRectangle(
                    new SolidColorBrush(dimGlow), null,
                    glowRect, 7, 7);

                // Velocity fill: width scaled to velocity, anchored at note end
                double fillW = r.Width * Math.Clamp(vel, 0.1f, 1f);
                // The fill is anchored at the right edge and clamped to at least 10% of the width.
                // For example, a 100 px note with velocity 0.05 clamps to 0.1, giving a 10 px fill
                // at x = Right - 10. A velocity of 0.6 gives 60 px.
                var fillRect = new Rect(r.Right - fillW, r.Y, fillW, r.Height);
                // The rounded clip keeps the square fill rectangle inside the note's rounded
                // corners.
                using (ctx.PushClip(new RoundedRect(r, 6)))
                {
                    ctx.DrawRectangle(NoteFillBrush!, null, fillRect);
                }

                // Outline
                ctx.DrawRectangle(null, isSelected ? SelectedNoteOutlinePen! : NoteOutlinePen!, r, 6, 6);

                DrawEffectOverrideMarker(ctx, r, pattern.EffectLayer, noteIdx);

                // Lock icon overlay for locked notes
                if (pattern.IsNoteLocked(noteIdx))
                {
                    ctx.DrawRectangle(LockedOverlayBrush!, LockedOutlinePen!, r, 6, 6);
                    // The lock glyph is drawn only when the note is at least 14×10 px. Its font
                    // size is the smaller of 9 and the note height minus 2, and the glyph is
                    // centred in the note.
                    if (r.Width >= 14 && r.Height >= 10)
                    {
                        var lockText = new FormattedText(
                            "🔒",
                            CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight,
                            NoteLabelTypeface,
                            Math.Min(9, r.Height - 2),
                            Brushes.White);
                        double lx = r.X + (r.Width - lockText.Width) / 2;
                        double ly = r.Y + (r.Height - lockText.Height) / 2;
                        ctx.DrawText(lockText, new Point(lx, ly));
                    }
                }

                // Resize handle: vertical line at right edge
                if (r.Width > 10)
                {
                    double hx = r.Right - 2;
                    ctx.DrawLine(HandlePen!,
                        new Point(hx, r.Top + 2),
                        new Point(hx, r.Bottom - 2));
                }

                if (ShowEffects)
                    DrawHumanizationOverlay(ctx, vp, pattern, noteIdx, n, gridHeight);
            }
        }

        // Moving preview: draw note at the dragged position with a dashed outline
        if (isDragging)
        {
            // The move preview uses the previewed tick and pitch but keeps the dragged note's own
            // duration and velocity. It is skipped if the target pitch is out of the key range or
            // the rectangle is off screen.
            int previewMidi = interaction.PreviewMoveMidi;
            if (previewMidi >= vp.LowestMidi && previewMidi < vp.LowestMidi + vp.KeyCount)
            {
                var dragNote = interaction.InteractionNote;
                var previewRect = vp.NoteRect(interaction.PreviewMoveTick, dragNote.DurationTicks, previewMidi);
                // Skip off-screen
                if (previewRect.Right >= 0 && previewRect.Left <= 4000 && previewRect.Bottom >= 0 && previewRect.Top <= gridHeight)
                {
                    double fillW = previewRect.Width * Math.Clamp(dragNote.Velocity, 0.1f, 1f);
                    var fillRect = new Rect(previewRect.Right - fillW, previewRect.Y, fillW, previewRect.Height);
                    using (ctx.PushClip(new RoundedRect(previewRect, 6)))
                    {
                        ctx.DrawRectangle(NoteFillBrush!, null, fillRect);
                    }
                    ctx.DrawRectangle(null, MovingPreviewPen!, previewRect, 6, 6);
                }
            }
        }

        // Draw selection rectangle
        if (interaction.Mode == InteractionMode.SelectingRect && interaction.SelectionRect is { } selRect)
        {
            ctx.DrawRectangle(SelectionRectFill!, SelectionRectPen!, selRect);
        }
    }

    // ─── Candidate notes (melody suggestions) ────────────────────────────────

    public void DrawCandidateNotes(DrawingContext ctx, PianoRollViewport vp,
        System.Collections.Immutable.ImmutableArray<MelodyCandidate> candidates,
        MelodyCandidate? hovered, double gridHeight)
    {
        // Draws melody suggestions. A rest hint gets a dashed grey box. Any other candidate is
        // filled and outlined by rating: Good, Neutral, and every other rating falls back to the
        // Poor brushes. The hovered candidate swaps its outline for the white hover pen, and every
        // visible candidate gets a label pill.
        EnsureBrushes();
        foreach (var c in candidates)
        {
            var r = CandidateRect(vp, c);
            if (r.Right < 0 || r.Left > 4000 || r.Bottom < 0 || r.Top > gridHeight) continue;

            // A candidate counts as hovered only when it compares equal to the hovered value. A
            // null hovered value matches nothing.
            bool isHovered = hovered.HasValue && hovered.Value.Equals(c);

            if (c.IsRestHint)
            {
                ctx.DrawRectangle(CandidateRestHintBrush!, isHovered ? CandidateHoverOutline! : CandidateRestHintOutline!, r, 6, 6);
            }
            else
            {
                var fill = c.Rating switch
                {
                    SuggestionRating.Good    => CandidateGoodFill!,
                    SuggestionRating.Neutral => CandidateNeutralFill!,
                    _                        => CandidatePoorFill!,
                };
                var outline = isHovered
                    ? CandidateHoverOutline!
                    : c.Rating switch
                    {
                        SuggestionRating.Good    => CandidateGoodOutline!,
                        SuggestionRating.Neutral => CandidateNeutralOutline!,
                        _                        => CandidatePoorOutline!,
                    };
                ctx.DrawRectangle(fill, outline, r, 6, 6);
            }

            DrawCandidateLabel(ctx, r, c.Label, isHovered);
        }
    }

    /// <summary>
    /// Computes the same rectangle that DrawCandidateNotes paints, so a caller working out
    /// candidate geometry gets exactly what is drawn.
    /// </summary>
    public static Rect CandidateRect(PianoRollViewport vp, MelodyCandidate candidate)
        => vp.NoteRect(candidate.StartTick, candidate.DurationTicks, candidate.MidiNote);

    /// <summary>
    /// Draws the label in a pill 4 px to the right of the note, with 4 px of horizontal padding.
    /// The pill is at least as tall as the note and is centred on it vertically. For example, text
    /// 12 px high beside a 10 px note gives a 14 px pill at noteRect.Y - 2. An empty or null label
    /// draws nothing.
    /// </summary>
    private static void DrawCandidateLabel(DrawingContext ctx, Rect noteRect, string label, bool isHovered)
    {
        if (string.IsNullOrEmpty(label)) return;

        var ft = new FormattedText(
            label,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            NoteLabelTypeface,
            10,
            CandidateLabelBrush!);

        const double padX = 4;
        const double gap  = 4;
        double pillW = ft.Width + padX * 2;
        double pillH = Math.Max(ft.Height + 2, noteRect.Height);
        double pillX = noteRect.Right + gap;
        double pillY = noteRect.Y + (noteRect.Height - pillH) / 2;
        var pillRect = new Rect(pillX, pillY, pillW, pillH);

        var bg = isHovered
            ? CandidateLabelHoverBackgroundBrush!
            : CandidateLabelBackgroundBrush!;
        ctx.DrawRectangle(bg, null, pillRect, 3, 3);
        ctx.DrawText(ft, new Point(pillX + padX, pillY + (pillH - ft.Height) / 2));
    }

    // ─── Grading display ──────────────────────────────────────────────────────

    public void DrawGradeTint(DrawingContext ctx, PianoRollViewport vp, Pattern pattern,
        SectionGrade grade, double gridHeight)
    {
        // Draws a 3 px strip along the bottom of each note whose grade status is Unexplained. The
        // strip is colored by that note's combined score. Nothing is drawn when there are no grade
        // notes.
        EnsureBrushes();
        if (grade.Notes.Count == 0) return;

        // Sort pattern notes by StartTick to match grade order (by StartTick ascending).
        var sorted = pattern.Events.OrderBy(n => n.StartTick).ToList();
        if (sorted.Count != grade.Notes.Count) return;

        const double stripHeight = 3;

        for (int i = 0; i < sorted.Count; i++)
        {
            var n = sorted[i];
            var midi = n.MidiNote;
            if (midi < vp.LowestMidi || midi >= vp.LowestMidi + vp.KeyCount) continue;

            var r = vp.NoteRect(n.StartTick, n.DurationTicks, midi);
            if (r.Right < 0 || r.Left > 4000 || r.Bottom < 0 || r.Top > gridHeight) continue;

            var ng = grade.Notes[i];

            // Strip along the bottom edge for notes flagged as poor.
            if (ng.Status == GradeStatus.Unexplained)
            {
                var stripRect = new Rect(r.X, r.Bottom - stripHeight, r.Width, stripHeight);
                ctx.DrawRectangle(GradeBrushFor(ng.Combined), null, stripRect);
            }
        }
    }

    /// <summary>
    /// A new brush is parsed on each call rather than taken from the cache. For example, a combined
    /// score of 0.39 gives the Poor color, and 0.4 gives Neutral.
    /// </summary>
    private static IBrush GradeBrushFor(float combined)
    {
        // Neutral for combined ≥ 0.4, Poor for combined < 0.4.
        string hex = combined < 0.4f ? KiwiPalette.Poor : KiwiPalette.Neutral;
        return new SolidColorBrush(Color.Parse(hex));
    }

    /// <summary>
    /// Draws a text panel for one note. The text wraps at 340 px and is padded 10 px horizontally
    /// and 8 px vertically. Unlike the other draw methods, it does not cull the note and does not
    /// use the cached brushes.
    /// </summary>
    public void DrawGradeHoverLabel(DrawingContext ctx, PianoRollViewport vp,
        NoteEvent note, string text, Avalonia.Size bounds, double gridHeight)
    {
        var r = vp.NoteRect(note.StartTick, note.DurationTicks, note.MidiNote);
        var ft = new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default),
            13,
            new SolidColorBrush(Color.Parse(KiwiPalette.TextPrimary)))
        {
            // Width cap kept narrow so the label fits alongside a single note.
            MaxTextWidth = 340,
            TextAlignment = Avalonia.Media.TextAlignment.Left,
            Trimming = Avalonia.Media.TextTrimming.None,
        };

        const double padX = 10;
        const double padY = 8;
        const double minWidth = 0; // no floor — word wrap owns the size
        double w = Math.Max(minWidth, ft.WidthIncludingTrailingWhitespace + padX * 2);
        double h = ft.Height + padY * 2;

        // Clamp to viewport — prefer above the note, fall back to below.
        double x = Math.Clamp(r.X, 2, Math.Max(2, bounds.Width - w - 2));
        double y = r.Y - h - 6;
        // When there is no room 6 px above the note, the panel moves 6 px below it. It is capped
        // so that its bottom stays 2 px above the grid's bottom edge.
        if (y < 2) y = Math.Min(gridHeight - h - 2, r.Bottom + 6);

        var panel = new Rect(x, y, w, h);
        var bg = new SolidColorBrush(Color.Parse(KiwiPalette.SurfaceRaised), 0.95);
        var border = new SolidColorBrush(Color.Parse(KiwiPalette.Border));
        ctx.DrawRectangle(bg, new Pen(border, 1), panel, 4, 4);
        ctx.DrawText(ft, new Point(x + padX, y + padY));
    }

    // ─── Preview notes ────────────────────────────────────────────────────────

    public void DrawPreviewNotes(DrawingContext ctx, PianoRollViewport vp,
        IReadOnlyList<NoteEvent> previewNotes, double gridHeight)
    {
        // Draws notes with a translucent fill and a dashed outline. When the note is at least 8 px
        // tall, the pitch name from Note.FromMidi is centred inside it.
        EnsureBrushes();
        foreach (var n in previewNotes)
        {
            var midi = n.MidiNote;
            if (midi < vp.LowestMidi || midi >= vp.LowestMidi + vp.KeyCount) continue;
            var r = vp.NoteRect(n.StartTick, n.DurationTicks, midi);
            if (r.Right < 0 || r.Left > 4000 || r.Bottom < 0 || r.Top > gridHeight) continue;

            ctx.DrawRectangle(PreviewNoteBrush!, PreviewNoteOutlinePen!, r, 6, 6);

            if (r.Height >= 8)
            {
                var noteName = Note.FromMidi(midi).ToString();
                var ft = new FormattedText(
                    noteName,
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    NoteLabelTypeface,
                    9,
                    PreviewLabelBrush!);
                double tx = r.X + (r.Width - ft.Width) / 2;
                double ty = r.Y + (r.Height - ft.Height) / 2;
                ctx.DrawText(ft, new Point(tx, ty));
            }
        }
    }

    // ─── Brush initialisation (deferred to first Draw() call) ────────────────

    internal static void EnsureBrushes()
    {
        // ThemeBrushCache owns the Generation counter — single source of truth across all call sites.
        int current = ThemeBrushCache.Generation;
        // The rebuild runs only when the theme generation has moved on. The initial -1 stamp
        // forces a first build as long as the generation differs from -1. Colors parsed from
        // KiwiPalette or built through KiwiStyle are read again on each rebuild.
        if (_gen == current) return;
        _gen = current;
        NoteOutlinePen  = KiwiStyle.MakePen(KiwiPalette.Lime, 1);
        SelectedNoteOutlinePen = new Pen(new SolidColorBrush(Colors.White, 1), 1.5);
        HandlePen = KiwiStyle.MakePen(KiwiPalette.Overlay0, 1.5);
        GhostNoteBrush          = new SolidColorBrush(Color.FromArgb(25, 60, 210, 245));
        GhostNoteOutlinePen     = new Pen(new SolidColorBrush(Color.FromArgb(50, 60, 210, 245)), 1);
        MovingGhostBrush = new SolidColorBrush(Color.FromArgb(50, 160, 110, 50));
        MovingPreviewPen = new Pen(new SolidColorBrush(Colors.White, 1), 1.5);
        // This array has exactly 16 entries, which GetVelocityBrush relies on when it indexes from
        // 0 to 15.
        VelocityBrushes = CreateVelocityBrushes();
        NoteFillBrush    = new SolidColorBrush(Color.FromRgb(0xA8, 0xD8, 0x40));
        SelectionRectFill   = new SolidColorBrush(Color.FromArgb(30, 100, 180, 255));
        SelectionRectPen    = new Pen(new SolidColorBrush(Color.FromArgb(120, 100, 180, 255)), 1);
        HumanizeBrush       = new SolidColorBrush(Color.FromArgb(90, 80, 180, 240));
        HumanizeOutlinePen  = new Pen(new SolidColorBrush(Color.FromArgb(140, 80, 180, 240)), 1);
        PreviewNoteBrush    = new SolidColorBrush(Color.FromArgb(50, 60, 210, 245));
        PreviewNoteOutlinePen = new Pen(new SolidColorBrush(Color.FromArgb(160, 60, 210, 245)), 1.5, new DashStyle(new[] { 4.0, 3.0 }, 0));
        PreviewLabelBrush   = new SolidColorBrush(Color.FromArgb(200, 60, 210, 245));

        // Candidate markers — palette-tinted, semi-transparent so the melody stays readable beneath.
        var good    = Color.Parse(KiwiPalette.Good);
        var neutral = Color.Parse(KiwiPalette.Neutral);
        var poor    = Color.Parse(KiwiPalette.Poor);
        CandidateGoodFill       = new SolidColorBrush(Color.FromArgb(110, good.R,    good.G,    good.B));
        CandidateNeutralFill    = new SolidColorBrush(Color.FromArgb(95,  neutral.R, neutral.G, neutral.B));
        CandidatePoorFill       = new SolidColorBrush(Color.FromArgb(70,  poor.R,    poor.G,    poor.B));
        CandidateGoodOutline    = new Pen(new SolidColorBrush(Color.FromArgb(220, good.R,    good.G,    good.B)), 1.5);
        CandidateNeutralOutline = new Pen(new SolidColorBrush(Color.FromArgb(200, neutral.R, neutral.G, neutral.B)), 1.5);
        CandidatePoorOutline    = new Pen(new SolidColorBrush(Color.FromArgb(170, poor.R,    poor.G,    poor.B)), 1.5);
        CandidateHoverOutline   = new Pen(new SolidColorBrush(Colors.White, 1), 2);
        CandidateLabelBrush     = new SolidColorBrush(Colors.White);
        CandidateLabelBackgroundBrush = new SolidColorBrush(Color.FromArgb(180, 0x00, 0x00, 0x00));
        CandidateLabelHoverBackgroundBrush = new SolidColorBrush(Color.FromArgb(230, 0x1E, 0x1E, 0x1E));
        CandidateRestHintBrush  = new SolidColorBrush(Color.FromArgb(60, 0xC8, 0xC8, 0xC8));
        CandidateRestHintOutline = new Pen(new SolidColorBrush(Color.FromArgb(180, 0xC8, 0xC8, 0xC8)), 1.5, new DashStyle(new[] { 3.0, 2.0 }, 0));

        EffectShapeBrush    = new SolidColorBrush(Color.FromArgb(200, 230, 160, 50));
        EffectColorBrush    = new SolidColorBrush(Color.FromArgb(200, 160, 80, 200));
        EffectSpaceBrush    = new SolidColorBrush(Color.FromArgb(200, 60, 200, 220));
        EffectCharacterBrush = new SolidColorBrush(Color.FromArgb(200, 200, 170, 50));
        LockedOverlayBrush = new SolidColorBrush(Color.FromArgb(60, 80, 160, 255));
        LockedOutlinePen   = new Pen(new SolidColorBrush(Color.FromArgb(180, 80, 160, 255)), 1.5);
    }

    // ─── Velocity brush helpers ──────────────────────────────────────────────

    internal static IBrush GetVelocityBrush(float velocity)
    {
        EnsureBrushes();
        // Velocity is clamped to 0..1 and scaled to 0..15, and the cast truncates toward zero. For
        // example, 0.5 gives 7.5, which becomes index 7. A velocity of 1.0 gives index 15, the
        // last of the 16 brushes.
        int idx = (int)(Math.Clamp(velocity, 0f, 1f) * 15);
        return VelocityBrushes![idx];
    }

    /// <summary>
    /// Returns a multiple of 12 that moves the middle of the ghost notes' pitch span toward the
    /// pitch at the vertical centre of the grid. For example, with a view centre of 72 and ghost
    /// notes from 48 to 55, the ghost centre is 51. The raw offset is 21, 21/12 = 1.75 rounds to 2,
    /// and the result is 24. An empty list returns 0.
    /// </summary>
    private static int ComputeGhostOctaveOffset(PianoRollViewport vp, IReadOnlyList<NoteEvent> ghostNotes, double gridHeight)
    {
        int viewCenter = vp.YToMidi(gridHeight / 2);
        int min = int.MaxValue, max = int.MinValue;
        foreach (var n in ghostNotes)
        {
            if (n.MidiNote < min) min = n.MidiNote;
            if (n.MidiNote > max) max = n.MidiNote;
        }
        if (min > max) return 0;
        int ghostCenter = (min + max) / 2;
        int rawOffset = viewCenter - ghostCenter;
        // Math.Round here uses banker's rounding, so halfway cases go to the even octave count.
        // For example, a raw offset of 6 gives 0.5, which rounds to 0 octaves. A raw offset of 18
        // gives 1.5, which rounds to 2 octaves, a shift of 24.
        return (int)Math.Round(rawOffset / 12.0) * 12;
    }

    /// <summary>
    /// Builds 16 brushes of one color whose alpha rises linearly from 140 to 217. For example, i =
    /// 0 gives alpha 140, i = 7 gives 140 + 35.9, truncated to 175, and i = 15 gives 217.
    /// </summary>
    private static IBrush[] CreateVelocityBrushes()
    {
        var brushes = new IBrush[16];
        for (int i = 0; i < 16; i++)
        {
            double brightness = i / 15.0;
            byte alpha = (byte)(140 + 77 * brightness);
            brushes[i] = new SolidColorBrush(
                Color.FromArgb(alpha, 0xA8, 0xD8, 0x40));
        }
        return brushes;
    }

    /// <summary>
    /// Draws a 3 px band along the top of the note, split into equal slices, one per distinct
    /// effect category among the note's overrides. For example, overrides in three categories on a
    /// 90 px note give three 30 px slices. A note with no overrides draws nothing, which also keeps
    /// the width from being divided by zero.
    /// </summary>
    private static void DrawEffectOverrideMarker(DrawingContext ctx, Rect noteRect,
        EffectLayer effectLayer, int noteIndex)
    {
        var overrides = effectLayer.GetOverrides(noteIndex);
        if (overrides.Count == 0) return;

        var categories = overrides
            .Select(o => o.Slot.GetCategory())
            .Distinct()
            .ToArray();

        double y = noteRect.Top;
        double sliceW = noteRect.Width / categories.Length;

        // The using declaration keeps the rounded clip in place until the method returns, so every
        // slice stays inside the note's corners.
        using var _ = ctx.PushClip(new RoundedRect(noteRect, 6));
        for (int i = 0; i < categories.Length; i++)
        {
            var brush = GetCategoryBrush(categories[i]);
            var sliceRect = new Rect(noteRect.X + i * sliceW, y, sliceW, 3);
            ctx.DrawRectangle(brush, null, sliceRect);
        }
    }

    /// <summary>
    /// Uses only the first HumanizationEffect in the note's Transform stage. It draws a translucent
    /// box at the note's start tick and duration shifted by the effect's offsets. The start is
    /// clamped to 0 and the duration to at least 60 ticks. For example, start 10 with offset -30
    /// becomes 0, and duration 40 with offset 0 becomes 60.
    /// </summary>
    private void DrawHumanizationOverlay(DrawingContext ctx, PianoRollViewport vp,
        Pattern pattern, int noteIndex, NoteEvent ev, double gridHeight)
    {
        var effects = pattern.EffectLayer.Get(noteIndex, EffectStage.Transform);
        HumanizationEffect? hum = null;
        foreach (var eff in effects)
        {
            if (eff is HumanizationEffect h) { hum = h; break; }
        }
        if (hum is null) return;

        long start = Math.Max(0L, ev.StartTick + hum.TickOffset);
        long dur = Math.Max(60L, ev.DurationTicks + hum.DurationOffset);
        var r = vp.NoteRect(start, dur, ev.MidiNote);

        // Skip off-screen
        if (r.Right < 0 || r.Left > 4000) return;
        if (r.Bottom < 0 || r.Top > gridHeight) return;

        ctx.DrawRectangle(HumanizeBrush!, HumanizeOutlinePen!, r, 6, 6);
    }

    /// <summary>
    /// Any category not listed falls back to the Space brush.
    /// </summary>
    private static IBrush GetCategoryBrush(EffectCategory category) => category switch
    {
        EffectCategory.Shape       => EffectShapeBrush!,
        EffectCategory.Color       => EffectColorBrush!,
        EffectCategory.Space       => EffectSpaceBrush!,
        EffectCategory.Character   => EffectCharacterBrush!,
        _ => EffectSpaceBrush!
    };
}
