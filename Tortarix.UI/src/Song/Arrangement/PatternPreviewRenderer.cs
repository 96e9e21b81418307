/*
 * Draws a small static preview of a track pattern inside a given rectangle, choosing the drawing
 * style from the pattern's concrete type. Draw is the only entry point. Melodic, bowed-string and
 * wind patterns are reduced to a flat list of note events and share one dot plotter that maps time
 * to x and pitch to y. Drum, guitar and audio-clip patterns each get their own layout. Every style
 * keeps a 4-pixel inset and scales horizontal position by the pattern's length in ticks.
 */
using Avalonia;
using Avalonia.Media;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;

namespace Tortarix.UI.Song.Arrangement;

/// <summary>
/// Pure drawing: renders a pattern preview into a cell rectangle.
/// Dispatches by concrete pattern type. No Avalonia Visual tree needed.
/// </summary>
static class PatternPreviewRenderer
{
    /// <summary>
    /// Side of each square note mark in pixels; callers can pass another size to Draw.
    /// </summary>
    private const double DefaultNoteSize = 3;

    /// <summary>
    /// Renders a pattern preview into <paramref name="cell"/>. The caller
    /// owns the drawing context.
    /// </summary>
    public static void Draw(
        DrawingContext ctx,
        ITrackPattern data,
        Rect cell,
        IBrush preview,
        IBrush previewDim,
        double noteSize = DefaultNoteSize)
    {
        // Pattern types not matched here draw nothing. Guitar and audio-clip previews use only the
        // dim brush, and the drum preview uses it for its center line.
        switch (data) {
            case Pattern p:
                DrawMelodicPreview(ctx, p, cell, preview, noteSize);
                break;
            case DrumPattern dp:
                DrawDrumPreview(ctx, dp, cell, preview, previewDim, noteSize);
                break;
            case GuitarSectionPattern gp:
                DrawGuitarPreview(ctx, gp, cell, previewDim);
                break;
            case BowedStringsPattern bp:
                DrawBowedStringsPreview(ctx, bp, cell, preview, noteSize);
                break;
            case WindPattern wp:
                DrawWindPreview(ctx, wp, cell, preview, noteSize);
                break;
            case AudioClipPattern acp:
                DrawAudioClipPreview(ctx, acp, cell, previewDim);
                break;
        }
    }

    // ── Note dots: melodic instruments ──────────────────────────────────────

    private static void DrawMelodicPreview(
        DrawingContext ctx,
        Pattern pattern,
        Rect cell,
        IBrush preview,
        double noteSize)
    {
        // This early return is required because the shared dot plotter takes the minimum and
        // maximum pitch, which throws on an empty list.
        if (pattern.Events.Count == 0) return;
        DrawNoteDotsPreview(ctx, pattern.Events, pattern.LengthTicks, cell, preview, noteSize);
    }

    // ── Drum grid preview ──────────────────────────────────────────────────

    private static void DrawDrumPreview(
        DrawingContext ctx,
        DrumPattern dp,
        Rect cell,
        IBrush preview,
        IBrush previewDim,
        double noteSize)
    {
        double pad = 4;
        double usableW = cell.Width - pad * 2;
        double middleY = cell.Y + cell.Height / 2;

        // Thin horizontal middle line
        ctx.DrawLine(
            new Pen(previewDim, 1, lineCap: PenLineCap.Flat),
            new(cell.X + pad, middleY),
            new(cell.Right - pad, middleY));

        // Voices split the inner height into equal rows, and Math.Max keeps the division valid
        // when there are no voices. A 40-pixel cell with 4 voices gives 8-pixel rows, so voice 0
        // is centered at cell.Y + 8.
        double voiceSpacing = (cell.Height - pad * 2) / Math.Max(dp.Voices.Length, 1);

        for (int v = 0; v < dp.Voices.Length; v++) {
            double voiceY = cell.Y + pad + v * voiceSpacing + voiceSpacing / 2;
            for (int s = 0; s < dp.StepCount; s++) {
                if (!dp.Steps[v, s]) continue;
                // Steps are spread evenly by index, so with 16 steps and 100 usable pixels, step 8
                // lands at x = 50. The mark's left edge sits there, and the mark is centered
                // vertically on its voice row.
                double noteX = (double)s / dp.StepCount * usableW;
                ctx.FillRectangle(preview,
                    new(cell.X + pad + noteX, voiceY - noteSize / 2, noteSize, noteSize));
            }
        }
    }

    // ── Guitar section summary preview ─────────────────────────────────────

    private static void DrawGuitarPreview(
        DrawingContext ctx,
        GuitarSectionPattern gp,
        Rect cell,
        IBrush previewDim)
    {
        var chordEvents = gp.Chords.EventsOrdered().ToList();
        if (chordEvents.Count == 0) return;

        double pad = 4;
        double usableW = cell.Width - pad * 2;
        double usableH = cell.Height - pad * 2;

        foreach (var chord in chordEvents) {
            // Each chord becomes a 2-pixel vertical bar at its start. A zero or negative length
            // puts every bar at the left edge rather than dividing by it.
            double x = gp.LengthTicks > 0
                ? (double)chord.StartTick / gp.LengthTicks * usableW
                : 0;
            ctx.FillRectangle(previewDim, new(cell.X + pad + x, cell.Y + pad, 2, usableH));
        }
    }

    // ── Bowed strings strokes preview ──────────────────────────────────────

    private static void DrawBowedStringsPreview(
        DrawingContext ctx,
        BowedStringsPattern bp,
        Rect cell,
        IBrush preview,
        double noteSize)
    {
        var allNotes = bp.Strokes.SelectMany(s => s.Notes).ToList();
        if (allNotes.Count == 0) return;

        DrawNoteDotsPreview(ctx, allNotes, bp.LengthTicks, cell, preview, noteSize);
    }

    // ── Wind phrases preview ───────────────────────────────────────────────

    private static void DrawWindPreview(
        DrawingContext ctx,
        WindPattern wp,
        Rect cell,
        IBrush preview,
        double noteSize)
    {
        var allNotes = wp.Phrases.SelectMany(p => p.Notes).ToList();
        if (allNotes.Count == 0) return;

        DrawNoteDotsPreview(ctx, allNotes, wp.LengthTicks, cell, preview, noteSize);
    }

    // ── Audio clips preview ────────────────────────────────────────────────

    private static void DrawAudioClipPreview(
        DrawingContext ctx,
        AudioClipPattern acp,
        Rect cell,
        IBrush previewDim)
    {
        // Without a positive length, positions cannot be scaled, so nothing is drawn.
        if (acp.LengthTicks <= 0) return;

        double pad = 4;
        double usableW = cell.Width - pad * 2;
        double usableH = cell.Height - pad * 2;

        foreach (var clip in acp.Clips) {
            double x = (double)clip.StartTick / acp.LengthTicks * usableW;
            // Width is clipped at the right inset. With length 960, usableW 100 and a clip
            // starting at 480 lasting 960 ticks, x is 50 and w is min(100, 50) = 50. Clips without
            // a positive duration get 6 pixels, Math.Max keeps every bar at least 3 wide, and the
            // last argument rounds its corners.
            double w = clip.DurationTicks > 0
                ? Math.Min((double)clip.DurationTicks / acp.LengthTicks * usableW, usableW - x)
                : 6;
            ctx.FillRectangle(previewDim,
                new(cell.X + pad + x, cell.Y + pad, Math.Max(w, 3), usableH),
                6);
        }
    }

    // ── Shared note-dot preview (used by Pattern, Wind, BowedStrings) ───────

    private static void DrawNoteDotsPreview(
        DrawingContext ctx,
        IReadOnlyList<NoteEvent> events,
        long lengthTicks,
        Rect cell,
        IBrush preview,
        double noteSize)
    {
        int minNote = events.Min(e => e.Note.MidiNote);
        int maxNote = events.Max(e => e.Note.MidiNote);
        // Pitch is scaled between the lowest and highest notes present. Range is at least 1, so a
        // single repeated pitch does not divide by zero and draws on the top row.
        int range = Math.Max(maxNote - minNote, 1);

        double pad = 4;
        // Subtracting noteSize keeps the lowest dot inside the inset.
        double usableH = cell.Height - pad * 2 - noteSize;
        double usableW = cell.Width - pad * 2;

        foreach (var e in events) {
            double noteX = lengthTicks > 0 ? (double)e.StartTick / lengthTicks * usableW : 0;
            // Higher pitches sit nearer the top. With notes 60 to 72, a 40-pixel cell and noteSize
            // 3, usableH is 29, and note 66 lands at (72 − 66) / 12 × 29 = 14.5.
            double noteY = (double)(maxNote - e.Note.MidiNote) / range * usableH;
            ctx.FillRectangle(preview,
                new(cell.X + pad + noteX, cell.Y + pad + noteY, noteSize, noteSize));
        }
    }
}
