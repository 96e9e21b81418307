/*
 * Draws and edits a drum step grid: a beat ruler, one lane per voice with velocity-filled pads and
 * optional expression subrows, and playhead markers. Every pixel position is derived on the fly
 * from the lane timing in the track's DrumTrackConfig, through DrumGridMetrics and LaneTop, so
 * drawing, hit-testing and measuring all agree on where lanes, pads and subrows sit. Pointer and
 * keyboard handlers turn a HitTest result into view-model calls. Gestures that change data first
 * await VM.RequestEdit when it is set, drop the gesture on a null result, and otherwise replace
 * VM.Pattern with the returned pattern before editing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Threading;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Playback.Engine;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>
/// Holds the transport, for play, stop and solo, and a getter that yields the current track, since
/// lane timing, kit drums and channel separation are all read from the track on each call.
/// </summary>
public sealed class DrumStepEditor : KiwiControl<DrumStepEditorViewModel>
{
    /// <summary>
    /// Convenience overload that builds the view model from the drum piece service and the optional
    /// Kiwipulse host, then chains to the main constructor.
    /// </summary>
    internal DrumStepEditor(TransportService transport, Func<Track?> getTrack, DrumPieceService drumPieces, IKiwipulseHost? kiwipulse = null)
        : this(transport, getTrack, new DrumStepEditorViewModel(drumPieces, kiwipulse))
    {
    }

    internal DrumStepEditor(TransportService transport, Func<Track?> getTrack, DrumStepEditorViewModel vm) : base(vm)
    {
        _transport = transport;
        _getTrack = getTrack;
        // Lets the control take keyboard focus, which OnKeyDown needs for note entry, selection
        // keys and Space.
        Focusable = true;
    }

    /// <summary>
    /// The channel button size also sets the height of the ruler band at the top, so lanes start at
    /// y = 18 and clicks above that are ignored.
    /// </summary>
    private const double ChannelBtnSize = 18;
    private const double MenuBtnSize = 16;
    private const double DisclosureWidth = 14;
    /// <summary>
    /// Lanes at least this tall show the name and MIDI note on two lines and accept a note-label
    /// click; shorter lanes show the name alone.
    /// </summary>
    private const double CompactRowHeight = 30;
    /// <summary>
    /// Badges are skipped on pads narrower or shorter than this, in pixels.
    /// </summary>
    private const double BadgeMinPadSize = 14;

    /// <summary>
    /// Custom lane lengths offered in the Length menu. The list is ascending, and LengthMenu stops
    /// at the first entry that reaches the grid's step count.
    /// </summary>
    private static readonly int[] LaneLengths = [3, 4, 5, 6, 7, 8, 9, 10, 12, 14];

    private readonly Func<Track?> _getTrack;
    private readonly TransportService _transport;
    /// <summary>
    /// Voice whose subrow is being painted by a drag, or -1 when none is; PaintSubrow and
    /// OnPointerMoved key off this value.
    /// </summary>
    private int _subrowDragVoice = -1;
    private DrumSubrowAxis _subrowDragParameter;
    /// <summary>
    /// Cancels the pending auto-hide of the previous tooltip, so that a quick series of scroll
    /// nudges keeps the newest tooltip open for the full delay.
    /// </summary>
    private CancellationTokenSource? _tooltipCts;

    protected override void Draw(DrawingContext ctx)
    {
        // With no pattern only a centred placeholder is drawn. Ruler, lanes and playhead all need
        // the voice list.
        if (VM.Pattern is null)
        {
            var ph = Text("No drum pattern loaded", 13, _subTextBrush);
            ctx.DrawText(ph, new Point(8, Bounds.Height / 2 - ph.Height / 2));
            return;
        }

        DrawRuler(ctx);
        for (int v = 0; v < VM.Pattern.Voices.Length; v++)
            DrawLane(ctx, v);
        DrawPlayhead(ctx);
    }

    /// <summary>
    /// Total ticks shown across the grid: the larger of the pattern's own steps at 120 ticks each
    /// and the longest lane loop. For example, 16 steps give 1920, but a lane whose layout spans
    /// 2400 raises the span to 2400. It reads ActivePattern before Pattern, so it matches what
    /// DrawLane paints.
    /// </summary>
    private long SpanTicks()
    {
        var draw = VM.ActivePattern ?? VM.Pattern;
        if (draw is null) return SequencerClock.TicksPerBar;

        // Span covers the grid and every lane's own loop.
        var config = LaneConfig();
        long span = draw.StepCount * 120;
        foreach (var layout in DrumLaneLayout.Resolve(draw, config))
            span = Math.Max(span, layout.SpanTicks);
        return span;
    }

    /// <summary>
    /// Per-lane metrics share one pixels-per-tick scale, taken from the whole span, so a shorter or
    /// slower lane lines up in time with the ruler. Each lane keeps its own step count and step
    /// length from DrumLaneLayout. With no pattern it falls back to 16 steps of 120 ticks.
    /// </summary>
    private DrumGridMetrics MetricsFor(int voice)
    {
        var draw = VM.ActivePattern ?? VM.Pattern;
        if (draw is null)
            return new DrumGridMetrics(DrumGridMetrics.PixelsPerTickFor(Bounds.Width, SpanTicks()), 16, 120);

        var layout = DrumLaneLayout.For(draw, LaneConfig(), voice);
        return new DrumGridMetrics(DrumGridMetrics.PixelsPerTickFor(Bounds.Width, SpanTicks()), layout.StepCount, layout.StepTicks);
    }

    private DrumTrackConfig? LaneConfig() => _getTrack()?.GetConfig<DrumTrackConfig>();

    /// <summary>
    /// Ruler and playhead metrics: the full span cut into 120-tick columns, with at least one
    /// column. A span of 1920 gives 16 columns.
    /// </summary>
    private DrumGridMetrics SectionMetrics()
    {
        var span = SpanTicks();
        return new DrumGridMetrics(DrumGridMetrics.PixelsPerTickFor(Bounds.Width, span), (int)Math.Max(1, span / 120), 120);
    }

    /// <summary>
    /// A lane's height is its pad row plus 24 pixels for each visible subrow. A row height of 30
    /// with two subrows gives 78.
    /// </summary>
    private double LaneHeight(int voice) =>
        MetricsFor(voice).RowHeight + VM.Subrows.For(voice).Count * 24;

    /// <summary>
    /// Lanes stack below the ruler band, so voice 2 starts at 18 plus the heights of lanes 0 and 1.
    /// The heights are recomputed on every call rather than cached.
    /// </summary>
    private double LaneTop(int voice)
    {
        double top = ChannelBtnSize;
        for (int i = 0; i < voice; i++) top += LaneHeight(i);
        return top;
    }

    /// <summary>
    /// Walks the lanes top to bottom. A point above a lane's row bottom lands in its pad row, and
    /// anything else is tested against that lane's 24-pixel subrows. X left of GridLeft means a
    /// header, which carries step -1. Points in the ruler band or below the last lane return None.
    /// </summary>
    private GridHit HitTest(Point pos)
    {
        var pattern = VM.Pattern;
        if (pattern is null || pos.Y < ChannelBtnSize) return GridHit.None;

        for (int v = 0; v < pattern.Voices.Length; v++)
        {
            var metrics = MetricsFor(v);
            double rowY = LaneTop(v);
            double top = rowY + metrics.RowHeight;
            if (pos.Y < top)
            {
                return pos.X < DrumGridMetrics.GridLeft
                    ? new GridHit(v, -1, GridRegion.LaneHeader, DrumSubrowAxis.Velocity)
                    : new GridHit(v, metrics.StepAt(pos.X), GridRegion.Pad, DrumSubrowAxis.Velocity);
            }

            var subrows = VM.Subrows.For(v);
            for (int i = 0; i < subrows.Count; i++)
            {
                double subY = top + i * 24;
                if (pos.Y >= subY + 24) continue;
                return pos.X < DrumGridMetrics.GridLeft
                    ? new GridHit(v, -1, GridRegion.SubrowHeader, subrows[i])
                    : new GridHit(v, metrics.StepAt(pos.X), GridRegion.Subrow, subrows[i]);
            }
        }

        return GridHit.None;
    }

    /// <summary>
    /// Result of HitTest. Step is -1 for headers, and Subrow stays Velocity for regions that are
    /// not subrows.
    /// </summary>
    private readonly record struct GridHit(int Voice, int Step, GridRegion Region, DrumSubrowAxis Subrow)
    {
        public static GridHit None { get; } = new(-1, -1, GridRegion.None, DrumSubrowAxis.Velocity);
    }

    private enum GridRegion
    {
        None,
        LaneHeader,
        Pad,
        SubrowHeader,
        Subrow
    }

    /// <summary>
    /// Header buttons sit at fixed x offsets (disclosure 2, channel 140, menu 161) and are centred
    /// vertically in the lane row, so drawing and click tests share these rectangles.
    /// </summary>
    private static Rect ChannelButtonRect(double rowY, double rowHeight) =>
        new(140, rowY + (rowHeight - ChannelBtnSize) / 2, ChannelBtnSize, ChannelBtnSize);

    private static Rect MenuButtonRect(double rowY, double rowHeight) =>
        new(161, rowY + (rowHeight - MenuBtnSize) / 2, MenuBtnSize, MenuBtnSize);

    private static Rect DisclosureRect(double rowY, double rowHeight) =>
        new(2, rowY + (rowHeight - DisclosureWidth) / 2, DisclosureWidth, DisclosureWidth);

    // ---- Drawing ----

    private void DrawRuler(DrawingContext ctx)
    {
        // The playhead tick is wrapped into the span, and -1 means stopped. Every 120-tick column
        // gets a dot, except multiples of 480, which get a beat number cycling 1 to 4. Tick 960,
        // for example, is labelled 3. The beat that holds the wrapped playhead is drawn in the
        // accent colour.
        long span = SpanTicks();
        var metrics = SectionMetrics();
        long playPos = VM.PlayheadTick >= 0 && span > 0 ? VM.PlayheadTick % span : -1;

        for (long tick = 0; tick < span; tick += 120)
        {
            double x = metrics.TickToX(tick);
            if (tick % 480 != 0)
            {
                var sub = Text("·", 11, _subTextBrush);
                ctx.DrawText(sub, new Point(x + metrics.PadWidth / 2 - sub.Width / 2, (ChannelBtnSize - sub.Height) / 2));
                continue;
            }

            long beat = tick / 480;
            bool highlight = playPos >= 0 && playPos >= tick && playPos < tick + 480;
            var bar = Text($"{beat % 4 + 1}", 11, highlight ? _cellOnBrush : _textBrush, bold: true);
            ctx.DrawText(bar, new Point(x + metrics.PadWidth / 2 - bar.Width / 2, (ChannelBtnSize - bar.Height) / 2));
        }
    }

    private void DrawPlayhead(DrawingContext ctx)
    {
        // The global line is drawn only while playing, and only where its wrapped x lies inside
        // the grid area. It runs from the bottom of the ruler band to the bottom of the last lane,
        // subrows included.
        if (VM.PlayheadTick < 0 || VM.Pattern is null) return;

        long span = SpanTicks();
        if (span <= 0) return;

        long pos = VM.PlayheadTick % span;
        double x = SectionMetrics().TickToX(pos);
        if (x < DrumGridMetrics.GridLeft || x > Bounds.Width) return;

        double bottom = LaneTop(VM.Pattern.Voices.Length - 1) + LaneHeight(VM.Pattern.Voices.Length - 1);
        ctx.DrawLine(_playheadPen, new Point(x, ChannelBtnSize), new Point(x, bottom));
    }

    /// <summary>
    /// Marks the step the playhead is on within one lane. Lanes that loop faster than the grid wrap
    /// several times; lanes that loop slower sit on the same step for a while.
    /// </summary>
    private void DrawLanePlayhead(DrawingContext ctx, DrumGridMetrics metrics, double rowY)
    {
        // The step is the playhead wrapped into this lane's own span, divided by its step length.
        // Tick 2000 on a lane of five 120-tick steps (span 600) gives 2000 % 600 = 200, and 200 /
        // 120 = step 1.
        if (VM.PlayheadTick < 0 || metrics.SpanTicks <= 0) return;

        int current = (int)(VM.PlayheadTick % metrics.SpanTicks / metrics.StepTicks);
        if (current < 0 || current >= metrics.StepCount) return;

        var rect = PadRect(metrics, rowY, current);
        ctx.DrawRectangle(null, _playheadRingPen, rect.Inflate(1), 6, 6);
    }

    private void DrawLane(DrawingContext ctx, int v)
    {
        // Pads and subrows read ActivePattern when one is set, while header names and voices come
        // from Pattern, so a preview or alternate tab shows its own steps under the same lane
        // headers.
        var pattern = VM.ActivePattern ?? VM.Pattern!;
        var metrics = MetricsFor(v);
        double rowY = LaneTop(v);

        DrawLaneHeader(ctx, v, rowY, metrics.RowHeight);

        for (int s = 0; s < metrics.StepCount; s++)
            DrawPad(ctx, pattern, v, s, metrics, rowY);

        // Mark a lane that tiles the grid with a loop glyph
        if (metrics.SpanTicks < SpanTicks())
        {
            // The glyph goes just right of this lane's last pad, which tells the user that the
            // lane repeats within the wider span.
            var loop = Text("↻", 11, _subTextBrush);
            ctx.DrawText(loop, new Point(metrics.TotalWidth + 4, rowY + (metrics.RowHeight - loop.Height) / 2));
        }

        DrawLanePlayhead(ctx, metrics, rowY);

        var subrows = VM.Subrows.For(v);
        for (int i = 0; i < subrows.Count; i++)
            DrawSubrow(ctx, pattern, v, subrows[i], rowY + metrics.RowHeight + i * 24, metrics);
    }

    private void DrawLaneHeader(DrawingContext ctx, int v, double y, double rowHeight)
    {
        // Layout: disclosure arrow, role icon, then the name. Rows at least CompactRowHeight tall
        // add the MIDI note under the name, and while that voice's note is being edited the typed
        // buffer is shown in the accent colour instead.
        var voice = VM.Pattern!.Voices[v];
        ctx.FillRectangle(_headerBgBrush, new Rect(0, y, DrumGridMetrics.GridLeft, rowHeight));

        var disclosure = DisclosureRect(y, rowHeight);
        var arrow = Text(VM.Subrows.IsExpanded(v) ? "▾" : "▸", 11, _subTextBrush);
        ctx.DrawText(arrow, new Point(disclosure.X + (disclosure.Width - arrow.Width) / 2, disclosure.Y + (disclosure.Height - arrow.Height) / 2));

        var icon = Text(DrumRoleIcons.For(voice.Role), 15, _textBrush);
        ctx.DrawText(icon, new Point(disclosure.Right + 2, y + rowHeight / 2 - icon.Height / 2));

        double textLeft = disclosure.Right + 22;
        var name = Text(voice.DisplayName, 12, _textBrush);
        if (rowHeight >= CompactRowHeight)
        {
            ctx.DrawText(name, new Point(textLeft, y + 3));

            string noteLabel = VM.EditingNoteVoice == v ? VM.NoteEditBuffer : $"⚙ {voice.MidiNote}";
            var note = Text(noteLabel, 11, VM.EditingNoteVoice == v ? _cellOnBrush : _subTextBrush);
            ctx.DrawText(note, new Point(textLeft, y + rowHeight - note.Height - 3));
        }
        else
        {
            ctx.DrawText(name, new Point(textLeft, y + (rowHeight - name.Height) / 2));
        }

        var track = _getTrack();
        // The channel button is filled when this voice's role is separated onto its own channel
        // for the current track, and outlined otherwise.
        bool ownChannel = track is not null && VM.IsPieceSeparated(track, voice.Role);

        var chan = ChannelButtonRect(y, rowHeight);
        if (ownChannel) ctx.FillRectangle(_cellOnBrush, chan, 4);
        else ctx.DrawRectangle(null, new Pen(_subTextBrush), chan, 4, 4);
        var chanGlyph = Text("→", 13, ownChannel ? _bgBrush : _subTextBrush);
        ctx.DrawText(chanGlyph, new Point(chan.X + (chan.Width - chanGlyph.Width) / 2, chan.Y + (chan.Height - chanGlyph.Height) / 2));

        var menu = MenuButtonRect(y, rowHeight);
        // Only the menu glyph is drawn here. The click area is MenuButtonRect, handled in
        // HandleLaneHeaderClick.
        var dots = Text("▾", 11, _subTextBrush);
        ctx.DrawText(dots, new Point(menu.X + (menu.Width - dots.Width) / 2, menu.Y + (menu.Height - dots.Height) / 2));
    }

    private Rect PadRect(DrumGridMetrics metrics, double rowY, int step)
        => new(metrics.StepLeft(step), metrics.PadTop(rowY), metrics.PadWidth, metrics.PadSize);

    private void DrawPad(DrawingContext ctx, DrumPattern pattern, int v, int s, DrumGridMetrics metrics, double rowY)
    {
        var rect = PadRect(metrics, rowY, s);
        // Alternate beats get a second background: step 4 at 120 ticks is 480 / 480 = 1, which is
        // odd, so ticks 480–959 are shaded.
        bool on = pattern.Steps[v, s];
        bool altBeat = s * metrics.StepTicks / 480 % 2 == 1;

        if (on)
        {
            // Filled proportional to velocity, bottom-anchored
            ctx.FillRectangle(_glowBrush, rect.Inflate(2), 6);
            ctx.FillRectangle(altBeat ? _cellOffAltBrush : _cellOffBrush, rect, 6);

            // Velocity sets the fill height, with a floor of 2 px: velocity 0.5 on a 20 px pad
            // fills 10 px. Micro-timing shifts the fill sideways by up to a quarter of the pad
            // width per 64 units, so 32 on a 20 px pad moves it 2.5 px. The clip keeps the shifted
            // fill inside the rounded pad.
            double fillHeight = Math.Max(2, rect.Height * pattern.Velocities[v, s]);
            double nudgeX = pattern.MicroTiming[v, s] / 64.0 * (rect.Width * 0.25);
            var fill = new Rect(rect.X + nudgeX, rect.Bottom - fillHeight, rect.Width, fillHeight);
            using (ctx.PushClip(new RoundedRect(rect, 6)))
            {
                // Below 100 the fill opacity is 0.3 + 0.7 × prob/100, so 50 gives 0.65 and 0 still
                // shows at 0.3.
                byte prob = pattern.Probability[v, s];
                if (prob >= 100)
                {
                    ctx.FillRectangle(_cellOnBrush, fill);
                }
                else
                {
                    // Probability dims the fill; velocity keeps its own meaning.
                    using (ctx.PushOpacity(0.3 + 0.7 * (prob / 100.0)))
                        ctx.FillRectangle(_cellOnBrush, fill);
                }
            }

            // Condition badges go bottom-right and sound badges top-left, so both can show on one
            // pad.
            DrawConditionBadge(ctx, pattern.Conditions[v, s], rect);
            DrawSoundBadge(ctx, v, pattern.StepSounds[v, s], rect);
        }
        else
        {
            ctx.FillRectangle(altBeat ? _cellOffAltBrush : _cellOffBrush, rect, 6);
            ctx.DrawRectangle(null, _padOutlinePen, rect, 6, 6);
        }

        // The selection outline is drawn last, over both on and off pads.
        if (VM.IsSelected(v, s))
            ctx.DrawRectangle(null, _selectionPen, rect, 6, 6);
    }

    /// <summary>Tiny badge showing a step's condition; dropped on cramped pads.</summary>
    private void DrawConditionBadge(DrawingContext ctx, DrumStepCondition condition, Rect pad)
    {
        // An empty short label means there is no badge. The badge is also skipped when the pad is
        // under BadgeMinPadSize or the text would not fit with 2 px to spare.
        string label = DrumConditionLabels.Short(condition);
        if (label.Length == 0) return;
        // Drop the badge when the pad is too small to hold it.
        if (pad.Width < BadgeMinPadSize || pad.Height < BadgeMinPadSize) return;

        var text = Text(label, 11, _bgBrush, bold: true);
        if (text.Width > pad.Width - 2) return;

        var badge = new Rect(pad.Right - text.Width - 3, pad.Bottom - text.Height - 1, text.Width + 2, text.Height);
        ctx.FillRectangle(_badgeBrush, badge, 2);
        ctx.DrawText(text, new Point(badge.X + 1, badge.Y));
    }

    /// <summary>Per-step sound override badge in the pad's top-left.</summary>
    private void DrawSoundBadge(DrawingContext ctx, int v, DrumStepSound? sound, Rect pad)
    {
        // A null override or Sound -1 means the lane's default drum is used, so no badge is drawn.
        if (sound is null || sound.Sound == -1) return;
        if (pad.Width < BadgeMinPadSize || pad.Height < BadgeMinPadSize) return;

        string label = SoundBadgeLabel(v, sound.Sound);
        if (label.Length == 0) return;

        var text = Text(label, 11, _bgBrush, bold: true);
        if (text.Width > pad.Width - 2) return;

        var badge = new Rect(pad.X + 1, pad.Y + 1, text.Width + 2, text.Height);
        ctx.FillRectangle(_badgeBrush, badge, 2);
        ctx.DrawText(text, new Point(badge.X + 1, badge.Y));
    }

    /// <summary>First three letters of the selected kit drum (its label), or the index fallback.</summary>
    private string SoundBadgeLabel(int v, int slot)
    {
        // Slots outside the current kit list, or drums with blank names, show as "#" plus the
        // index, for example "#7". Otherwise names are cut to three letters, so "Snare" shows as
        // "Sna".
        var drums = VM.KitDrums(_getTrack());
        if (slot < 0 || slot >= drums.Count) return $"#{slot}";

        string name = drums[slot].Name;
        if (string.IsNullOrWhiteSpace(name)) return $"#{slot}";

        return name.Length <= 3 ? name : name[..3];
    }

    private void DrawSubrow(DrawingContext ctx, DrumPattern pattern, int v, DrumSubrowAxis parameter, double y, DrumGridMetrics metrics)
    {
        // Each 24-pixel subrow has a 16-pixel track starting 4 px down. The header shows "+" at x
        // 6 and "×" at x 166, which HandleSubrowHeaderClick matches with its x < 18 and x > 162
        // tests.
        double trackY = y + 4;
        double trackHeight = 16;

        ctx.FillRectangle(_headerBgBrush, new Rect(0, y, DrumGridMetrics.GridLeft, 24));
        var plus = Text("+", 11, _subTextBrush);
        ctx.DrawText(plus, new Point(6, y + (24 - plus.Height) / 2));
        var label = Text(DrumSubrowValues.Label(parameter, LockName(v, parameter)), 11, _subTextBrush);
        ctx.DrawText(label, new Point(22, y + (24 - label.Height) / 2));
        var remove = Text("×", 11, _subTextBrush);
        ctx.DrawText(remove, new Point(166, y + (24 - remove.Height) / 2));

        // Bipolar axes draw from a centre line: a normalized 0.75 gives a 4 px bar above centre,
        // and 0.25 gives 4 px below. Other axes grow up from the track bottom with a 1.5 px
        // minimum. Bars appear only on steps that are on.
        bool bipolar = DrumSubrowValues.IsBipolar(parameter);
        if (bipolar)
        {
            double centerY = trackY + trackHeight / 2;
            ctx.DrawLine(_subrowCenterPen, new Point(DrumGridMetrics.GridLeft, centerY), new Point(metrics.TotalWidth, centerY));
        }

        for (int s = 0; s < metrics.StepCount; s++)
        {
            double left = metrics.StepLeft(s);
            var track = new Rect(left, trackY, metrics.PadWidth, trackHeight);
            ctx.FillRectangle(_subrowTrackBrush, track, 2);
            if (!pattern.Steps[v, s]) continue;

            double value = DrumSubrowValues.Normalized(pattern, parameter, v, s);
            Rect bar;
            if (bipolar)
            {
                double centerY = trackY + trackHeight / 2;
                double delta = (value - 0.5) * trackHeight;
                bar = delta >= 0 ? new Rect(left, centerY - delta, metrics.PadWidth, delta) : new Rect(left, centerY, metrics.PadWidth, -delta);
            }
            else
            {
                double height = Math.Max(1.5, value * trackHeight);
                bar = new Rect(left, track.Bottom - height, metrics.PadWidth, height);
            }

            ctx.FillRectangle(_cellOnBrush, bar, 2);
        }
    }

    /// <summary>A lock parameter's display name, or null when the lane doesn't expose it.</summary>
    private string? LockName(int v, DrumSubrowAxis axis)
    {
        // Only lock subrows have a parameter name. It is found by matching ParamId against the
        // lane's current parameter list.
        if (axis.Kind != DrumSubrowKind.Lock) return null;

        foreach (var p in VM.LaneParameters(_getTrack(), v))
            if (p.ParamId == axis.ParamId) return p.Name;

        return null;
    }

    // ---- Mouse ----

    private void BeginSubrowPaint(int voice, DrumSubrowAxis parameter, Point pos, PointerPressedEventArgs e)
    {
        // Records the voice and axis for later pointer moves, and captures the pointer so that
        // moves and the release still arrive if the drag leaves the control.
        _subrowDragVoice = voice;
        _subrowDragParameter = parameter;
        e.Pointer.Capture(this);
        PaintSubrowAsync(pos);
    }

    /// <summary>
    /// async void runs the edit request without blocking the press handler. A declined request
    /// resets _subrowDragVoice, so the following pointer moves paint nothing.
    /// </summary>
    private async void PaintSubrowAsync(Point pos)
    {
        if (VM.RequestEdit is not null)
        {
            var editable = await VM.RequestEdit();
            if (editable is null)
            {
                _subrowDragVoice = -1;
                return;
            }

            VM.Pattern = editable;
        }

        PaintSubrow(pos);
    }

    private void PaintSubrow(Point pos)
    {
        // Paints only onto steps that are on. The y offset within the 16 px track maps to a 0–1
        // value, inverted so that the top is 1: a point 4 px below the track top gives 1 − 0.25 =
        // 0.75. The subrow index is looked up again on each move, so a removed subrow stops the
        // paint.
        if (_subrowDragVoice < 0) return;

        var metrics = MetricsFor(_subrowDragVoice);
        int s = metrics.StepAt(pos.X);
        if (s < 0 || !VM.IsCellOn(_subrowDragVoice, s)) return;

        int idx = VM.Subrows.IndexOf(_subrowDragVoice, _subrowDragParameter);
        if (idx < 0) return;

        double trackTop = LaneTop(_subrowDragVoice) + metrics.RowHeight + idx * 24 + 4;
        double normalized = 1 - Math.Clamp((pos.Y - trackTop) / 16, 0, 1);
        DrumSubrowValues.Apply(VM, _subrowDragParameter, _subrowDragVoice, s, normalized);
        InvalidateVisual();
    }

    /// <summary>
    /// Ends the subrow paint and the velocity drag, and releases the capture taken at press time.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _subrowDragVoice = -1;
        VM.EndVelocityDrag();
        e.Pointer.Capture(null);
    }

    // ---- Context gestures ----
    // Scroll nudges a cell's value; the modifier picks the axis — velocity by
    // default, Alt for chance, Shift for nudge.

    private void NudgeAxis(DrumSubrowAxis axis, int voice, int step, int direction)
    {
        // Per-notch steps: chance 5 points, nudge 4 units, ratchet 1, lock offset 0.05, velocity
        // 0.05. A tooltip is shown only when the view model returns a value. The nudge format
        // shows an explicit sign, for example "+8" or "-4".
        switch (axis.Kind)
        {
            case DrumSubrowKind.Chance:
                if (VM.AdjustCellProbability(voice, step, 5 * direction) is byte chance)
                    ShowAutoHideTooltip($"chance: {chance}%");
                break;

            case DrumSubrowKind.Nudge:
                if (VM.AdjustCellMicroTiming(voice, step, 4 * direction) is sbyte thrust)
                    ShowAutoHideTooltip($"nudge: {thrust:+#;-#;0}");
                break;

            case DrumSubrowKind.Ratchet:
                if (VM.AdjustCellRatchet(voice, step, direction) is byte repeats)
                    ShowAutoHideTooltip($"ratchet: {repeats}×");
                break;

            case DrumSubrowKind.Lock:
                float before = VM.ParameterOffset(voice, step, axis.ParamId);
                VM.SetCellParameterOffset(voice, step, axis.ParamId, before + 0.05f * direction);
                ShowAutoHideTooltip($"{VM.ParameterOffset(voice, step, axis.ParamId):+0.00;-0.00;0.00}");
                break;

            default:
                if (VM.AdjustCellVelocity(voice, step, 0.05f * direction) is float velocity)
                    ShowAutoHideTooltip($"vel: {(int)(velocity * 100)}%");
                break;
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Direction is the sign of the vertical delta, so every notch moves one step whatever the
        // wheel's resolution. Subrows use their own axis. Pads respond only when on, with Shift
        // taking precedence over Alt.
        if (VM.Pattern is null) return;

        var pos = e.GetPosition(this);
        var hit = HitTest(pos);
        if (hit.Voice < 0 || hit.Step < 0) return;

        if (hit.Region == GridRegion.Subrow)
        {
            NudgeAxis(hit.Subrow, hit.Voice, hit.Step, Math.Sign(e.Delta.Y));
            e.Handled = true;
            InvalidateVisual();
            return;
        }

        if (hit.Region != GridRegion.Pad || !VM.IsCellOn(hit.Voice, hit.Step)) return;

        // The held modifier picks which value the scroll adjusts.
        var axis = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? DrumSubrowAxis.Nudge
            : e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? DrumSubrowAxis.Chance
            : DrumSubrowAxis.Velocity;

        NudgeAxis(axis, hit.Voice, hit.Step, Math.Sign(e.Delta.Y));
        e.Handled = true;
        InvalidateVisual();
    }

    // ---- Theme ----

    private static IBrush? _bgBrush, _headerBgBrush, _cellOnBrush, _cellOffBrush, _cellOffAltBrush,
                           _textBrush, _subTextBrush, _subrowTrackBrush, _glowBrush, _badgeBrush;
    /// <summary>
    /// These brushes and pens are static, so every editor instance shares them. OnThemeChanged
    /// rebuilds them all from the active palette, and drawing reads them without checking for null.
    /// </summary>
    private static IPen? _padOutlinePen, _playheadPen, _playheadRingPen, _selectionPen, _subrowCenterPen;

    protected override void OnThemeChanged()
    {
        _bgBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface);
        _headerBgBrush = KiwiStyle.MakeBrush(KiwiPalette.SurfaceRaised);
        _cellOnBrush = KiwiStyle.MakeBrush(KiwiPalette.Accent);
        _cellOffBrush = KiwiStyle.MakeBrush(KiwiPalette.Input);
        _cellOffAltBrush = KiwiStyle.MakeBrush(KiwiPalette.SurfaceRaised);
        _textBrush = KiwiStyle.MakeBrush(KiwiPalette.TextPrimary);
        _subTextBrush = KiwiStyle.MakeBrush(KiwiPalette.TextSecondary);
        _subrowTrackBrush = KiwiStyle.MakeBrush(KiwiPalette.Input);
        _glowBrush = KiwiStyle.MakeBrush(KiwiPalette.Accent, 60);
        _badgeBrush = KiwiStyle.MakeBrush(KiwiPalette.TextPrimary);
        _padOutlinePen = KiwiStyle.MakePen(KiwiPalette.Border, 1);
        _playheadPen = KiwiStyle.MakePen(KiwiPalette.Poor, 2);
        _playheadRingPen = KiwiStyle.MakePen(KiwiPalette.Poor, 1.5);
        _subrowCenterPen = KiwiStyle.MakePen(KiwiPalette.Border, 1);
        _selectionPen = KiwiStyle.MakePen(KiwiPalette.Active.TextPrimary, 2);
    }

    // ---- View model ----

    protected override void OnViewModelChanged(string? propertyName)
    {
        // Changes that alter lane count or lane heights need a new measure, not only a repaint.
        if (propertyName is nameof(DrumStepEditorViewModel.Pattern)
            or nameof(DrumStepEditorViewModel.ActiveTab)
            or nameof(DrumStepEditorViewModel.Subrows))
        {
            InvalidateMeasure();
        }

        if (propertyName is nameof(DrumStepEditorViewModel.PlayheadTick))
        {
            // When playback stops (PlayheadTick below zero), a preview override left by the Space
            // preview in OnKeyDown is cleared, so the editable pattern plays normally again.
            if (VM.PlayheadTick < 0 && VM.Pattern is { PreviewOverride: not null } pattern)
                pattern.PreviewOverride = null;

            InvalidateVisual();
        }
        else
        {
            // Playhead ticks repaint directly and skip the base handling. Every other property
            // goes to the base.
            base.OnViewModelChanged(propertyName);
        }
    }
    protected override Size MeasureOverride(Size available)
    {
        // Height is the ruler band plus every lane, subrows included. With no pattern it assumes
        // four lanes, and with an unbounded width it asks for 640 px.
        int voices = VM.Pattern?.Voices.Length ?? 4;
        double height = ChannelBtnSize;
        for (int v = 0; v < voices; v++) height += LaneHeight(v);
        return new Size(double.IsInfinity(available.Width) ? 640 : available.Width, height);
    }

    // ---- Keyboard ----

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Space is ignored while a note is being typed. Otherwise it stops a playing transport, or
        // solos this track. Outside the Groove tab it first sets the active pattern as a preview
        // override on the editable pattern and passes its GridTicks to the solo call.
        if (e.Key == Key.Space && !VM.IsEditingNote)
        {
            if (_transport.IsPlaying)
            {
                _transport.Stop();
            }
            else if (VM.ActiveTab != DrumStepEditorViewModel.Tab.Groove && VM.ActivePattern is { } pat)
            {
                // Preview the active pattern as an override over the editable pattern's grid.
                var editable = VM.Pattern!;
                editable.PreviewOverride = pat;
                _transport.ToggleTrackSolo(_getTrack(), 0, editable.GridTicks);
            }
            else
            {
                _transport.ToggleTrackSolo(_getTrack(), 0, 0);
            }
            e.Handled = true;
            return;
        }

        // While a note is being edited, every unmodified key is consumed, so plain keys do nothing
        // else. Only digit keys append: the last character of the key name, such as "D7" or
        // "NumPad3", is the digit.
        if (VM.IsEditingNote && VM.Pattern is not null)
        {
            if (e.Key == Key.Enter)
            {
                VM.CommitNoteEdit();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                VM.CancelNoteEdit();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Back)
            {
                VM.BackspaceNoteEdit();
                e.Handled = true;
                return;
            }

            if (e.KeyModifiers == KeyModifiers.None)
            {
                string key = e.Key.ToString();
                if (e.Key is >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9)
                {
                    VM.AppendNoteDigit(key[^1]);
                }
                e.Handled = true;
            }
            return;
        }

        // Ctrl+A selects all, Delete or Backspace removes the selection, Escape clears it, and
        // Ctrl+Up or Ctrl+Down changes selected velocities by 0.05. Each is handled only when it
        // does something.
        if (e.Key == Key.A && e.KeyModifiers == KeyModifiers.Control)
        {
            VM.SelectAll();
            e.Handled = true;
            InvalidateVisual();
        }
        else if (e.Key is Key.Delete or Key.Back)
        {
            if (VM.HasSelection)
            {
                VM.DeleteSelected();
                e.Handled = true;
                InvalidateVisual();
            }
        }
        else if (e.Key == Key.Escape)
        {
            if (VM.HasSelection)
            {
                VM.ClearSelection();
                e.Handled = true;
                InvalidateVisual();
            }
        }
        else if (e.Key is Key.Up or Key.Down)
        {
            if (e.KeyModifiers == KeyModifiers.Control && VM.HasSelection)
            {
                VM.AdjustSelectedVelocity(e.Key == Key.Up ? 0.05f : -0.05f);
                e.Handled = true;
                InvalidateVisual();
            }
        }
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var pos = e.GetPosition(this);

        // Only one drag runs at a time, checked in this order. Max(0, …) keeps a negative
        // DragVoice from reaching MetricsFor.
        if (_subrowDragVoice >= 0)
        {
            PaintSubrow(pos);
        }
        else if (VM.IsDraggingMicroTiming)
        {
            var metrics = MetricsFor(Math.Max(0, VM.DragVoice));
            VM.UpdateMicroTimingDrag(pos.X, metrics.PadWidth);
        }
        else if (VM.IsDraggingProbability)
        {
            var metrics = MetricsFor(Math.Max(0, VM.DragVoice));
            VM.UpdateProbabilityDrag(pos.Y, metrics.RowHeight);
        }
        else if (VM.IsDraggingVelocity)
        {
            var metrics = MetricsFor(Math.Max(0, VM.DragVoice));
            VM.UpdateVelocityDrag(pos.Y, metrics.RowHeight);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Presses in the ruler band or outside any lane are ignored. Any click away from a lane
        // header cancels a note edit in progress.
        if (VM.Pattern is null) return;

        var pos = e.GetPosition(this);
        if (pos.Y < ChannelBtnSize) return;

        var hit = HitTest(pos);
        if (hit.Voice < 0) return;

        if (VM.IsEditingNote && hit.Region != GridRegion.LaneHeader)
            VM.CancelNoteEdit();

        switch (hit.Region)
        {
            case GridRegion.LaneHeader:
                HandleLaneHeaderClick(hit.Voice, pos);
                break;

            case GridRegion.SubrowHeader:
                HandleSubrowHeaderClick(hit.Voice, hit.Subrow, pos);
                break;

            case GridRegion.Subrow:
                BeginSubrowPaint(hit.Voice, hit.Subrow, pos, e);
                break;

            case GridRegion.Pad:
                HandlePadClick(hit.Voice, hit.Step, pos, e);
                break;
        }
    }

    /// <summary>
    /// Header targets are tested in this order: disclosure, menu, channel button, then the lower
    /// half of a full-height row, which starts note entry and takes focus so digits arrive in
    /// OnKeyDown.
    /// </summary>
    private void HandleLaneHeaderClick(int v, Point pos)
    {
        var metrics = MetricsFor(v);
        double rowY = LaneTop(v);

        if (DisclosureRect(rowY, metrics.RowHeight).Contains(pos))
        {
            VM.ToggleLaneSubrows(v);
            return;
        }

        if (MenuButtonRect(rowY, metrics.RowHeight).Contains(pos))
        {
            ShowLaneMenu(v);
            return;
        }

        if (ChannelButtonRect(rowY, metrics.RowHeight).Contains(pos))
        {
            ToggleChannel(v);
            return;
        }

        // Clicking the note label opens note entry
        if (metrics.RowHeight >= CompactRowHeight && pos.Y > rowY + metrics.RowHeight / 2)
        {
            VM.StartNoteEdit(v);
            Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        }
    }

    private void HandleSubrowHeaderClick(int v, DrumSubrowAxis parameter, Point pos)
    {
        if (pos.X < 18)
            VM.AddSubrow(v);
        else if (pos.X > 162)
            VM.RemoveSubrow(v, parameter);
    }

    /// <summary>
    /// Press order on a pad: right-click removes an on cell, Ctrl toggles its selection, and a
    /// plain press on an on cell selects it and starts a drag. Shift starts a micro-timing drag,
    /// Alt a probability drag, and no modifier a velocity drag after previewing the sound. A press
    /// on an off cell toggles it.
    /// </summary>
    private void HandlePadClick(int v, int s, Point pos, PointerPressedEventArgs e)
    {
        if (s < 0) return;

        // Right-click to remove hit
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            if (VM.IsCellOn(v, s)) RemoveCellAsync(v, s);
            return;
        }

        // Ctrl+Click toggles selection
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (VM.IsCellOn(v, s)) VM.ToggleSelection(v, s);
            return;
        }

        // Edit mode gestures
        if (VM.IsCellOn(v, s))
        {
            VM.Select(v, s);
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                StartMicroTimingDragAsync(v, s, pos.X, e);
            }
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            {
                StartProbabilityDragAsync(v, s, pos.Y, e);
            }
            else
            {
                // Preview at the cell's own velocity.
                VM.PreviewVoice?.Invoke(v, VM.Pattern!.Velocities[v, s]);
                StartDragOnExistingCellAsync(v, s, pos.Y, e);
            }
            return;
        }

        // Toggle cell
        if (VM.RequestEdit is not null)
            ToggleCellAsync(v, s, pos.Y, e);
        else
            ToggleCellSync(v, s, pos.Y, e);
    }

    // ---- Lane menu ----

    private void ShowLaneMenu(int v)
    {
        // The menu is rebuilt on each open, so check marks and labels reflect the current timing,
        // channel and subrow state.
        var pattern = VM.Pattern;
        if (pattern is null) return;

        var voice = pattern.Voices[v];
        var track = _getTrack();
        bool ownChannel = track is not null && VM.IsPieceSeparated(track, voice.Role);

        var menu = new ContextMenu();

        var editNote = new MenuItem { Header = $"Edit MIDI note ({voice.MidiNote})…", FontSize = 13 };
        editNote.Click += (_, _) =>
        {
            VM.StartNoteEdit(v);
            Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        };
        menu.Items.Add(editNote);

        var toggleChannel = new MenuItem { Header = ownChannel ? "✓ Own channel" : "Own channel", FontSize = 13 };
        toggleChannel.Click += (_, _) => ToggleChannel(v);
        menu.Items.Add(toggleChannel);

        menu.Items.Add(new Separator());

        var toggleSubrows = new MenuItem
        {
            Header = VM.Subrows.IsExpanded(v) ? "Hide expression rows" : "Show expression rows",
            FontSize = 13
        };
        toggleSubrows.Click += (_, _) => VM.ToggleLaneSubrows(v);
        menu.Items.Add(toggleSubrows);

        var euclid = new MenuItem { Header = "Euclid…", FontSize = 13 };
        euclid.Click += (_, _) => ShowEuclidPopupAsync(v);
        menu.Items.Add(euclid);

        var soundDesign = SoundDesignMenu(v);
        if (soundDesign is not null)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(soundDesign);
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(LengthMenu(voice.Role, pattern.StepCount));
        menu.Items.Add(RateMenu(voice.Role));

        menu.Open(this);
    }

    /// <summary>
    /// Every continuous parameter on a lane, as one lock subrow each. Switches and
    /// choices are left out.
    /// </summary>
    private MenuItem? SoundDesignMenu(int v)
    {
        // Switches and choice parameters are left out of the menu. Lock subrows are trimmed
        // against the full parameter ID set, which drops those whose parameter the lane no longer
        // exposes.
        var all = VM.LaneParameters(_getTrack(), v);
        if (all.Count == 0) return null;

        var continuous = all.Where(p => !p.IsSwitch && p.ChoiceCount <= 0).ToList();
        if (continuous.Count == 0) return null;

        VM.Subrows.TrimLocksTo(v, all.Select(p => p.ParamId).ToHashSet());

        var menu = new MenuItem { Header = "Sound design", FontSize = 13 };
        foreach (var param in continuous)
        {
            // The ID is copied into a local that the toggle closure captures.
            int captured = param.ParamId;
            AddLaneOption(menu, param.Name, VM.Subrows.Shows(v, DrumSubrowAxis.Lock(captured)),
                () =>
                {
                    VM.ToggleLockSubrow(v, captured);
                    InvalidateVisual();
                });
        }

        return menu;
    }

    private MenuItem LengthMenu(DrumVoiceRole role, int gridSteps)
    {
        var track = _getTrack();
        var current = VM.LaneTiming(track, role);

        var menu = new MenuItem { Header = $"Length ({(current.Length > 0 ? current.Length.ToString() : "grid")})", FontSize = 13 };
        // A length of 0 means the lane follows the grid. Each option copies the current timing and
        // changes only Length.
        AddLaneOption(menu, "As long as the grid", current.Length == 0, () =>
            SetLaneTiming(role, current with { Length = 0 }));

        foreach (int length in LaneLengths)
        {
            if (length >= gridSteps) break;
            int captured = length;
            AddLaneOption(menu, $"{length} steps", current.Length == length, () =>
                SetLaneTiming(role, current with { Length = captured }));
        }

        return menu;
    }

    private MenuItem RateMenu(DrumVoiceRole role)
    {
        var track = _getTrack();
        var current = VM.LaneTiming(track, role);

        // Lists every DrumStepRate value. Choosing one keeps the lane's length and replaces only
        // the rate.
        var menu = new MenuItem { Header = $"Rate ({DrumLaneRateLabels.Name(current.Rate)})", FontSize = 13 };
        foreach (DrumStepRate rate in Enum.GetValues<DrumStepRate>())
        {
            var captured = rate;
            AddLaneOption(menu, DrumLaneRateLabels.Name(rate), current.Rate == rate, () =>
                SetLaneTiming(role, current with { Rate = captured }));
        }

        return menu;
    }

    private static void AddLaneOption(MenuItem parent, string header, bool active, Action apply)
    {
        // The active option is marked with a check prefix rather than a checkable menu item.
        var item = new MenuItem { Header = active ? "✓ " + header : header, FontSize = 13 };
        item.Click += (_, _) => apply();
        parent.Items.Add(item);
    }

    /// <summary>
    /// Lane timing changes lane widths and spans, so the control is re-measured as well as redrawn.
    /// Without a track nothing is saved.
    /// </summary>
    private void SetLaneTiming(DrumVoiceRole role, DrumLaneTiming timing)
    {
        var track = _getTrack();
        if (track is null) return;

        VM.SetLaneTiming(track, role, timing);
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Gets an editable pattern first; if that is declined, the popup never opens.
    /// </summary>
    private async void ShowEuclidPopupAsync(int v)
    {
        // The popup is given ActivePattern after the edit request. The voice index is checked
        // against that pattern's voice list.
        if (VM.RequestEdit is not null)
        {
            var editable = await VM.RequestEdit();
            if (editable is null) return;

            VM.Pattern = editable;
        }

        var pattern = VM.ActivePattern;
        if (pattern is null || v < 0 || v >= pattern.Voices.Length) return;

        new DrumEuclidPopup(VM, v, pattern.Voices[v].DisplayName, pattern.StepCount, this).Open();
    }

    private void ToggleChannel(int v)
    {
        var track = _getTrack();
        if (track is null || VM.Pattern is null) return;

        var voice = VM.Pattern.Voices[v];
        // Toggles own-channel routing for the voice's role, passing its display name to the view
        // model.
        VM.TogglePieceSeparation(track, voice.Role, voice.DisplayName);
    }

    // ---- Helpers ----

    private async void RemoveCellAsync(int v, int s)
    {
        // The cell is removed only after an editable pattern is secured, or at once when no edit
        // request is set.
        if (VM.RequestEdit is not null)
        {
            var editable = await VM.RequestEdit();
            if (editable is null) return;
            VM.Pattern = editable;
        }
        VM.RemoveCell(v, s);
    }

    private void ShowAutoHideTooltip(string text)
    {
        // Opens the tooltip now and closes it after 800 ms. The continuation runs only if the
        // delay finished uncancelled, and it checks the token again on the UI thread, so a newer
        // tooltip is never closed by an older timer.
        ToolTip.SetTip(this, text);
        ToolTip.SetIsOpen(this, true);
        _tooltipCts?.Cancel();
        _tooltipCts = new CancellationTokenSource();
        var token = _tooltipCts.Token;
        _ = Task.Delay(800, token).ContinueWith(_ =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!token.IsCancellationRequested)
                    ToolTip.SetIsOpen(this, false);
            });
        }, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    /// <summary>
    /// Starts a velocity drag only if the cell is on. The pointer is captured so that moves and the
    /// release reach this control.
    /// </summary>
    private void StartDragIfOn(int v, int s, double posY, PointerPressedEventArgs e)
    {
        if (VM.IsCellOn(v, s))
        {
            VM.StartVelocityDrag(v, s, posY);
            e.Pointer.Capture(this);
        }
    }

    /// <summary>
    /// After the edit request the cell is checked again, since the returned pattern replaced
    /// VM.Pattern.
    /// </summary>
    private async void StartDragOnExistingCellAsync(int v, int s, double posY, PointerPressedEventArgs e)
    {
        if (VM.RequestEdit is not null)
        {
            var editable = await VM.RequestEdit();
            if (editable is null) return;
            VM.Pattern = editable;
        }
        StartDragIfOn(v, s, posY, e);
    }

    /// <summary>
    /// Vertical movement is then fed to UpdateProbabilityDrag on each pointer move.
    /// </summary>
    private async void StartProbabilityDragAsync(int v, int s, double posY, PointerPressedEventArgs e)
    {
        if (VM.RequestEdit is not null)
        {
            var editable = await VM.RequestEdit();
            if (editable is null) return;
            VM.Pattern = editable;
        }
        if (VM.IsCellOn(v, s))
        {
            VM.StartProbabilityDrag(v, s, posY);
            e.Pointer.Capture(this);
        }
    }

    /// <summary>
    /// Horizontal movement is then fed to UpdateMicroTimingDrag, using the lane's pad width.
    /// </summary>
    private async void StartMicroTimingDragAsync(int v, int s, double posX, PointerPressedEventArgs e)
    {
        if (VM.RequestEdit is not null)
        {
            var editable = await VM.RequestEdit();
            if (editable is null) return;
            VM.Pattern = editable;
        }
        if (VM.IsCellOn(v, s))
        {
            VM.StartMicroTimingDrag(v, s, posX);
            e.Pointer.Capture(this);
        }
    }

    private async void ToggleCellAsync(int v, int s, double posY, PointerPressedEventArgs e)
    {
        // A false result from the view model abandons the gesture. Otherwise a cell that is now on
        // previews at its velocity and begins a velocity drag.
        if (!await VM.ToggleCellWithCow(v, s)) return;

        if (VM.IsCellOn(v, s))
            VM.PreviewVoice?.Invoke(v, VM.Pattern!.Velocities[v, s]);

        StartDragIfOn(v, s, posY, e);
    }

    private void ToggleCellSync(int v, int s, double posY, PointerPressedEventArgs e)
    {
        // A cell switched on is previewed and can be dragged at once. A cell switched off skips
        // both.
        VM.ToggleCell(v, s);
        if (VM.IsCellOn(v, s))
            VM.PreviewVoice?.Invoke(v, VM.Pattern!.Velocities[v, s]);

        StartDragIfOn(v, s, posY, e);
    }
}
