using System.Collections.Immutable;
using Tortarix.Core;
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Articulation;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;

namespace Tortarix.Sequencer.Playback;

/// <summary>
/// Turns tracks into one tick-sorted list of scheduled events for the window [fromTick, endTick).
/// Derived tracks read the source track's placements, and every other track reads its own.
/// </summary>
public sealed class ScheduleBuilder
{
    /// <summary>Sentinel used as the drum pass key when the <see cref="DrumTriggerCondition.Link"/> slot rolls (one roll per pass, shared across voices).</summary>
    private const int LinkRollVoice = -1;

    /// <summary>Per-repeat velocity decay across a ratchet burst.</summary>
    private const float RatchetDecay = 0.35f;

    private readonly EffectPipeline _effectPipeline = new();

    /// <summary>
    /// Provider for the section patterns this builder reads; defaults to the project's
    /// pattern source.
    /// </summary>
    public IPatternSource PatternSource { get; set; } = ProjectPatternSource.Instance;

    public List<ScheduledEvent> Build(IReadOnlyList<Track> tracks, long fromTick, long endTick)
    {
        var events = new List<ScheduledEvent>();

        foreach (var track in tracks)
        {
            switch (track.Derivation)
            {
                case LayerDerivation layer:
                    BuildLayerEvents(tracks, track, layer, fromTick, endTick, events);
                    break;
                case DrumPieceDerivation piece:
                    BuildDrumPieceEvents(tracks, track, piece, fromTick, endTick, events);
                    break;
                default:
                    // Drum tracks that have separated piece tracks carry their roles, so the
                    // source track does not play those voices twice.
                    var trackScope = new ScheduleScope(track, fromTick, endTick, null, SeparatedRolesFor(tracks, track));

                    foreach (var placement in track.Placements)
                    {
                        // A placement ending exactly at fromTick is still built, because a note
                        // starting there can sound into the window. One starting at endTick is
                        // never built.
                        if (placement.EndTick < fromTick || placement.StartTick >= endTick) continue;

                        var pattern = PatternSource.PatternFor(track, placement);
                        BuildPlacementEvents(placement, pattern, trackScope, events);
                    }
                    break;
            }
        }

        // OrderBy is stable, so events sharing a tick keep the order they were built in, such as
        // a note's mod-wheel reset before the next note's vibrato.
        return events.OrderBy(e => e.Tick).ToList();
    }

    private void BuildLayerEvents(
        IReadOnlyList<Track> tracks,
        Track layerTrack,
        LayerDerivation layer,
        long fromTick,
        long endTick,
        List<ScheduledEvent> events)
    {
        // A layer whose source track is missing produces nothing, and no error is raised.
        var sourceTrack = tracks.FirstOrDefault(t => t.Id == layer.SourceTrackId);
        if (sourceTrack == null) return;

        // This scope has no role filter, so a layer of a drum track plays every voice.
        var scope = new ScheduleScope(layerTrack, fromTick, endTick);

        foreach (var placement in sourceTrack.Placements)
        {
            if (placement.EndTick < fromTick || placement.StartTick >= endTick) continue;

            var sourcePattern = PatternSource.PatternFor(sourceTrack, placement);

            // Layers transpose a copy of the source pattern, so the source itself stays untouched.
            var pattern = sourcePattern.Clone();
            if (layer.SemitoneOffset != 0)
                pattern.Transpose(layer.SemitoneOffset);

            // Carry the source placement's clip length over to the derived placement.
            var derivedPlacement = new PatternPlacement(pattern, placement.StartTick);
            if (placement.ClipLengthTicks.HasValue)
                derivedPlacement.SetClipLength(placement.ClipLengthTicks.Value);

            // The event's Track is the layer track, so its output routing applies while the notes
            // come from the source pattern.
            BuildPlacementEvents(derivedPlacement, pattern, scope, events);
        }
    }

    /// <summary>
    /// Returns null rather than an empty set when nothing is separated, which later lets
    /// DrumNoteFilter skip building a filter at all.
    /// </summary>
    private static IReadOnlySet<DrumVoiceRole>? SeparatedRolesFor(IReadOnlyList<Track> tracks, Track source)
    {
         // When this drum track is also represented as separated MIDI lanes, play only voices
         // whose role doesn't already have that separate MIDI track.
         if (source.Type != TrackType.Drums)
             return null;

        HashSet<DrumVoiceRole>? roles = null;

         foreach (var other in tracks)
         {
             if (other.Derivation is DrumPieceDerivation piece && piece.SourceTrackId == source.Id)
                 (roles ??= []).Add(piece.Role);
         }

        return roles;
    }

    private void BuildDrumPieceEvents(
        IReadOnlyList<Track> tracks,
        Track pieceTrack,
        DrumPieceDerivation piece,
        long fromTick,
        long endTick,
        List<ScheduledEvent> events)
    {
        var sourceTrack = tracks.FirstOrDefault(t => t.Id == piece.SourceTrackId);
        if (sourceTrack == null) return;

        // Only this piece's role plays. DrumNoteFilter turns every other voice's MIDI note into a
        // skip.
        IReadOnlySet<DrumVoiceRole> onlyRoles = new HashSet<DrumVoiceRole> { piece.Role };

        foreach (var placement in sourceTrack.Placements)
        {
            if (placement.EndTick < fromTick || placement.StartTick >= endTick) continue;
            // Patterns that are not drums are ignored, since a piece track has no meaning for
            // them.
            if (PatternSource.PatternFor(sourceTrack, placement) is not DrumPattern dp) continue;

            // The scope end is capped at the clip end for clipped placements, so repeats never
            // spill past the clip.
            var scope = new ScheduleScope(pieceTrack, fromTick, RepeatEndTick(placement, endTick), onlyRoles);
            foreach (var repeatStart in RepeatStarts(placement))
                BuildDrumEvents(dp, repeatStart, scope, events);
        }
    }

    private void BuildPlacementEvents(PatternPlacement placement, ITrackPattern pattern, ScheduleScope scope, List<ScheduledEvent> events)
    {
        // A clipped section ends at the clip end at the latest — anything past it is cut there.
        var windowedScope = scope with { EndTick = RepeatEndTick(placement, scope.EndTick) };

        foreach (var sectionStart in RepeatStarts(placement))
            DispatchPlacement(placement, pattern, sectionStart, windowedScope, events);
    }

    /// <summary>
    /// Example: a pattern of 1920 ticks with a 5760-tick clip gives starts of S, S+1920 and S+3840.
    /// A pattern length of 0 or less would loop forever, so it falls back to a single start.
    /// </summary>
    private static List<long> RepeatStarts(PatternPlacement placement)
    {
        // A bounded clip plays back to back: restart the pattern at its own length.
        // Unbounded sections still cover the full placement in one pass.
        long length = placement.Pattern.LengthTicks;
        // A clip no longer than the pattern plays once, and the end cap then trims it.
        if (placement.ClipLengthTicks is not { } clip || length <= 0 || clip <= length)
            return [placement.StartTick];

        long end = placement.StartTick + placement.LengthTicks;
        var starts = new List<long>();
        // The last repeat can begin less than a full pattern before the end, and the scope's
        // EndTick cuts it short.
        for (long start = placement.StartTick; start < end; start += length)
            starts.Add(start);

        return starts;
    }

    /// <summary>A clipped placement ends no later than its clip end.</summary>
    private static long RepeatEndTick(PatternPlacement placement, long endTick)
        => placement.ClipLengthTicks is not null ? Math.Min(endTick, placement.EndTick) : endTick;

    private void DispatchPlacement(PatternPlacement placement, ITrackPattern pattern, long sectionStart, ScheduleScope scope, List<ScheduledEvent> events)
    {
        // Any other pattern type falls through silently and produces no events.
        switch (pattern)
        {
            case Pattern p:
                 BuildPatternEvents(p, placement, sectionStart, scope, events); break;
            case DrumPattern dp:
                 BuildDrumEvents(dp, sectionStart, scope, events); break;
            case GuitarSectionPattern gp:
                 BuildGuitarEvents(gp, sectionStart, scope, events); break;
            case WindPattern wp:
                 BuildWindEvents(wp, sectionStart, scope, events); break;
            case BowedStringsPattern bp:
                 BuildBowedStringsEvents(bp, sectionStart, scope, events); break;
        }
    }

    private void BuildPatternEvents(Pattern p, PatternPlacement placement, long sectionStart, ScheduleScope scope, List<ScheduledEvent> events)
    {
        var track = scope.Track;

        /*
         Photograph the events with their ORIGINAL pattern indices. Effect lanes mark individual
         cells, and their meaning has to survive every later reshuffle of the event list (the sort
         below changes it). Remapping the lanes to those photographed indices up front is what
         keeps the two in agreement.
        */
        var indexed = p.Events
            .Select((e, i) => new IndexedNote(e, OriginalIndex: i))
            .Where(x => sectionStart + x.Event.StartTick < scope.EndTick && sectionStart + x.Event.EndTick >= scope.FromTick)
            .OrderBy(x => x.Event.StartTick)
            .ToList();

        // Resolution runs in start order, so the profile sees notes in time order.
        var resolved = indexed
            .Select(x => ArticulationResolver.Resolve(x.Event, placement, track))
            .ToList();
        // indices[i] is the original pattern index of the i-th sorted note, and Remap uses this to
        // line the lanes up with that order.
        var indices = indexed.Select(x => x.OriginalIndex).ToList();

        var profile = track.ArticulationProfile ?? DefaultProfile.Instance;
        var midiEvents = profile.Apply(resolved);
        // Post-process for legato overlap on the profile's output.
        midiEvents = LegatoOverlapPostProcessor.Apply(midiEvents);

        // The effect lanes are remapped to the photographed indices, then applied.
        var effectLayer = p.EffectLayer.Remap(indices);
        midiEvents = _effectPipeline.Apply(midiEvents, effectLayer);

        Dictionary<int, IReadOnlyList<NoteEffectOverride>>? effectOverrides = null;
        // Override keys are positions in the sorted, windowed list, and the note counter below
        // walks that same order.
        if (effectLayer.HasNoteOverrides)
        {
            effectOverrides = new Dictionary<int, IReadOnlyList<NoteEffectOverride>>();
            for (int i = 0; i < indexed.Count; i++)
            {
                var ov = effectLayer.GetOverrides(i);
                if (ov.Count > 0)
                    effectOverrides[i] = ov;
            }
            if (effectOverrides.Count == 0)
                effectOverrides = null;
        }

        // The counter advances on every note, including notes outside the window. This keeps it
        // matched to the override positions, provided the profile and post-processors output one
        // note event per resolved note, in the same order.
        int noteCounter = 0;
        foreach (var mt in midiEvents)
        {
            long tick = mt.Tick + sectionStart;
            IReadOnlyList<NoteEffectOverride>? noteOverrides = null;
            bool isNote = mt is MidiEvent.Note or MidiEvent.NoteOn;
            // EndTick is inclusive here, unlike the placement filter above, so an event landing
            // exactly on the window end is kept.
            if (tick >= scope.FromTick && tick <= scope.EndTick)
            {

                if (isNote)
                    effectOverrides?.TryGetValue(noteCounter, out noteOverrides);

                events.Add(new ScheduledEvent(
                    tick,
                    track,
                    mt with { Tick = tick },
                    noteOverrides));
            }

            if (isNote)
                noteCounter++;
        }
    }

    /// <summary>
    /// Plays a drum section: a preview override, or else the grid lanes, accents and fill, each hit
    /// filtered by condition and probability.
    /// </summary>
    private static void BuildDrumEvents(DrumPattern dp, long sectionStart, ScheduleScope scope, List<ScheduledEvent> events)
    {
        // A role filter (separated-lane mode) silences note-off too, so split lanes never stick.
        var skip = DrumNoteFilter(dp, scope.OnlyRoles, scope.ExcludeRoles);

        // A per-bar preview section owns its slot outright: its grid and length replace the
        // base's, and none of the base's syncopation, fill, or grid voicing applies.
        if (dp.PreviewOverride is { } preview)
        {
            BuildPreviewEvents(preview, dp.LengthTicks, sectionStart, scope, events, skip);
            return;
        }

        // Drums play on the bar grid, not on a bar count — they keep repeating past the
        // stated length. Any partial final tiling is trimmed by the scope's end tick.
        long gridTicks = dp.GridTicks;
        long slotTicks = dp.LengthTicks;
        // Example: 7680 ticks over a 1920-tick grid gives 4 bars. A zero grid would throw
        // DivideByZeroException.
        int totalBars = (int)(slotTicks / gridTicks);
        // A FillBar of 0 or less means the last bar. Other values are 1-based and clamped into
        // range, so 9 in a 4-bar slot becomes index 3.
        int fillBarIdx = dp.Fill == null
            ? -1
            : dp.FillBar <= 0
                ? totalBars - 1
                : Math.Clamp(dp.FillBar - 1, 0, totalBars - 1);

        var config = scope.Track.GetConfig<DrumTrackConfig>();
        float swing = config?.SwingRatio ?? 0f;

        // Every drum hit across all passes, in chronological order.
        foreach (var occurrence in CollectDrumOccurrences(dp, config, gridTicks, slotTicks, totalBars, fillBarIdx))
        {
            // The context holds the lane's own pass (RowPass) and the transport bar. Conditions
            // and probability rolls key off the pass, not the bar.
            var context = new DrumPassContext(occurrence.RowPass, occurrence.TransportBar, totalBars);
            if (!DrumConditionEvaluator.ShouldPlay(occurrence.Hit.Condition, context))
                continue;
            // The condition is checked before the roll, so a hit its condition excludes never uses
            // up a probability roll.
            if (SkipByProbability(dp.Seed, occurrence.RowPass, occurrence.Hit))
                continue;

            EmitDrumNote(occurrence, sectionStart, swing, scope, events, skip);
        }
    }

    /// <summary>
    /// Restart-backed lane occurrences: each lane's cells laid at <c>step × stepTicks</c> across
    /// the engine slot. Shorter spans restart across the slot, and span 0 is witness-only — it
    /// never joins the clock. The grid fill bar is skipped here because the fill replays it.
    /// </summary>
    private static List<DrumOccurrence> CollectDrumOccurrences(
        DrumPattern dp, DrumTrackConfig? config, long gridTicks, long slotTicks, int totalBars, int fillBarIdx)
    {
        var layouts = DrumLaneLayout.Resolve(dp, config);
        var occurrences = new List<DrumOccurrence>();

        // Accent patterns claim their cells first; a base or fill hit at the same MIDI note
        // and tick yields to the accent.
        var accents = CollectAccentOccurrences(dp, gridTicks, totalBars, occurrences);

        /*
         Bucket hits by voice once, then restart each lane across the slot here —
         avoids a per-bar LINQ filter per lane.
        */
        var hitsByVoice = new List<DrumHit>[dp.Voices.Length];
        // Voice indices are assumed to lie within dp.Voices, because an index out of range would
        // throw here.
        foreach (var hit in dp.ToHits())
            (hitsByVoice[hit.Voice] ??= []).Add(hit);

        for (int v = 0; v < dp.Voices.Length; v++)
        {
            var voiceHits = hitsByVoice[v];
            if (voiceHits is null) continue;

            var layout = layouts[v];
            // A lane of span 0 or less would never advance the loop below, so it is skipped.
            if (layout.SpanTicks <= 0) continue; // witness-only lane

            int pass = 0;
            // Example: a lane spanning 1440 ticks in a 7680-tick slot restarts at 0, 1440 and
            // onward, with passes 0 to 5. The sixth pass is cut off at the slot end.
            for (long start = 0; start < slotTicks; start += layout.SpanTicks, pass++)
            {
                foreach (var hit in voiceHits)
                {
                    // Cells beyond the lane's step count are hidden rather than wrapped.
                    if (hit.Step >= layout.StepCount) continue;

                    long tick = start + hit.Step * layout.StepTicks;
                    if (tick >= slotTicks) continue;

                    int bar = (int)(tick / gridTicks);
                    // The grid fill bar is skipped here — the fill block below replays its cells.
                    if (bar == fillBarIdx) continue;
                    // An accented hit plays on its accent occurrence instead.
                    if (accents is not null && accents.ContainsKey(new AccentKey(hit.Note!.MidiNote, tick)))
                        continue;

                    // Occurrences are laid out relative to the slot. sectionStart, micro-timing
                    // and swing are added at emit time.
                    occurrences.Add(new DrumOccurrence(tick, layout.StepTicks, RowPass: pass, TransportBar: bar, hit));
                }
            }
        }

        // Fill hits play during the fill bar, each with a 120-tick step.
        if (dp.Fill is not null && fillBarIdx >= 0)
        {
            // Fill ticks come from the fill note's own StartTick, not from a step. The 120-tick
            // step only sets the micro-timing range and the duration.
            long fillBase = fillBarIdx * gridTicks;
            foreach (var hit in dp.Fill.ToHits())
            {
                long tick = fillBase + hit.Note!.StartTick;
                if (tick >= slotTicks) continue;
                if (accents is not null && accents.ContainsKey(new AccentKey(hit.Note!.MidiNote, tick)))
                    continue;
                occurrences.Add(new DrumOccurrence(tick, StepTicks: 120, RowPass: fillBarIdx, TransportBar: fillBarIdx, hit));
            }
        }

        // Ties on the same tick are broken by voice and then step, so output order is
        // deterministic even though the sort is not stable.
        occurrences.Sort((a, b) => a.Tick != b.Tick
            ? a.Tick.CompareTo(b.Tick)
            : a.Hit.Voice != b.Hit.Voice
                ? a.Hit.Voice.CompareTo(b.Hit.Voice)
                : a.Hit.Step.CompareTo(b.Hit.Step));

        return occurrences;
    }

    /// <summary>
    /// The accent-occurrence index: each accent pattern is laid on every bar its
    /// <c>PlayEveryNBars</c> cadence selects, keyed by (MIDI note, occurrence tick), and its
    /// hits are added as occurrences. Returns null when nothing is accented.
    /// </summary>
    private static Dictionary<AccentKey, DrumHit>? CollectAccentOccurrences(
        DrumPattern dp, long gridTicks, int totalBars, List<DrumOccurrence> occurrences)
    {
        // Null means there are no accents, so the lookups above skip the dictionary check
        // entirely.
        if (dp.Accents.Count == 0) return null;

        Dictionary<AccentKey, DrumHit>? occurrencesByKey = null;
        foreach (var accent in dp.Accents)
        {
            // A cadence of 0 or less turns that accent off rather than dividing by zero.
            if (accent.PlayEveryNBars <= 0) continue;

            var accented = accent.Pattern.ToHits().ToList();

            for (int bar = 0; bar < totalBars; bar++)
            {
                // Bars are counted from 1: a cadence of 4 picks bars 4 and 8, which are indices 3
                // and 7.
                if ((bar + 1) % accent.PlayEveryNBars != 0) continue;
                long base_ = bar * gridTicks;
                foreach (var hit in accented)
                {
                    long tick = base_ + hit.Note!.StartTick;
                    occurrencesByKey ??= [];
                    // Dict.TryAdd keeps the first accent at a key on a cadence overlap.
                    if (!occurrencesByKey.TryAdd(new AccentKey(hit.Note!.MidiNote, tick), hit))
                        continue;

                    occurrences.Add(new DrumOccurrence(tick, StepTicks: 120, RowPass: bar, TransportBar: bar, Hit: hit));
                }
            }
        }

        return occurrencesByKey;
    }

    /// <summary>One actual rendition of a (lane, step) cell.</summary>
    private readonly record struct DrumOccurrence(long Tick, long StepTicks, int RowPass, int TransportBar, DrumHit Hit);

    /// <summary>Accent lookup key: a drum note's identity is its MIDI note plus its tick.</summary>
    private readonly record struct AccentKey(int MidiNote, long StartTick);

    private static bool SkipByProbability(int seed, int rowPass, DrumHit hit)
    {
        // A probability of 100 or more skips the roll entirely, so certain hits never touch the
        // RNG.
        if (hit.Probability >= 100) return false;

        // A condition-linked hit draws from the shared link slot: every hit carrying the
        // same condition flips together. A non-link hit draws from its own (voice, step)
        // cell on the same per-pass anchor.
        int roll = hit.Condition.IsLinked
            ? DrumRng.Roll(seed, rowPass, LinkRollVoice, hit.Condition.Link)
            : DrumRng.Roll(seed, rowPass, hit.Voice, hit.Step);

        // Fires when roll < probability: P0 = never, P100 = always.
        return roll >= hit.Probability;
    }

    private static void EmitDrumNote(
        DrumOccurrence o,
        long sectionStart,
        float swing,
        ScheduleScope scope,
        List<ScheduledEvent> events,
        HashSet<int>? skipNotes)
    {
        var hit = o.Hit;
        var n = hit.Note!;

        // A filtered voice is dropped before any timing is worked out.
        if (skipNotes?.Contains(n.MidiNote) == true) return;

        // Micro-timing shifts within the lane's step; swing moves off-beats.
        long micro = MicroTimingTicks(hit.MicroTiming, o.StepTicks);
        // Swing is worked out from the slot-relative tick, so off-beats are judged within the
        // pattern and not by where the section starts.
        long tick = o.Tick + sectionStart + micro + SwingMath.OffsetTicks(o.Tick, swing);
        // A negative micro-shift on a hit at tick 0 would go below zero, so it is clamped.
        tick = Math.Max(0L, tick);

        // Example: a 120-tick step gives a 108-tick note, leaving a gap before the next cell.
        long duration = Math.Max(1, (long)(o.StepTicks * 0.9));

        byte ratchet = hit.Ratchet;
        // A ratchet of 0 or 1 plays a single note. This also keeps t below from dividing by zero.
        if (ratchet <= 1)
        {
            if (scope.IsOutsideWindow(tick, tick + duration)) return;

            events.Add(new ScheduledEvent(tick, scope.Track, new MidiEvent.Note(
                tick,
                n.MidiNote,
                n.Velocity,
                duration,
                Midi.Articulation.Sustain,
                hit.Sound)));
            return;
        }

        // Ratchet: distribute repeats evenly across the step, with a quiet decay so
        // each repeat reads as rhythm rather than held sound.
        long stepDuration = Math.Max(1, o.StepTicks / ratchet);
        long repeatDuration = Math.Max(1, (long)(stepDuration * 0.9));

        for (int r = 0; r < ratchet; r++)
        {
            // t runs from 0 on the first repeat to 1 on the last, which sets where each repeat
            // sits along the decay curve.
            float t = (float)r / (ratchet - 1);
            float velocity = StutterMath.BurstVelocity(
                n.Velocity, RatchetDecay, StutterVelocityCurve.Linear, t);

            long repeatTick = tick + r * stepDuration;
            // Each repeat is windowed on its own, so a burst that crosses the window edge is
            // partly kept.
            if (scope.IsOutsideWindow(repeatTick, repeatTick + repeatDuration)) continue;

            events.Add(new ScheduledEvent(repeatTick, scope.Track, new MidiEvent.Note(
                repeatTick,
                n.MidiNote,
                velocity,
                repeatDuration,
                Midi.Articulation.Sustain,
                hit.Sound)));
        }
    }

    private static long MicroTimingTicks(sbyte micro, long stepTicks)
    {
        // Example: micro 32 on a 120-tick step gives round(0.5 × 60), which is a 30-tick shift.
        if (micro == 0) return 0;
        // ±64 shifts by half a step.
        double half = stepTicks / 2.0;
        return (long)Math.Round(micro / 64.0 * half);
    }

    private static void BuildGuitarEvents(
        GuitarSectionPattern gp,
        long sectionStart,
        ScheduleScope scope,
        List<ScheduledEvent> events)
    {
        var track = scope.Track;
        var config = track.GetConfig<GuitarTrackConfig>();

        // Strum pattern precedence: the section's override, then the track config, then the
        // simple four-on-the-floor default.
        var defaultStrum = gp.StrumPatternOverride
                           ?? config?.StrumPattern
                           ?? StrumPattern.SimpleFourOnFloor();

        var voicing = config?.PreferredVoicing ?? Tortarix.Theory.Guitar.VoicingStyle.Open;
        int fanOut = config?.StrumFanOutTicks ?? 6;
        int octave = config?.OctaveOffset ?? 0;
        bool fretNoise = config?.FretNoiseEnabled ?? false;

        long barTicks = SequencerClock.TicksPerBar; // one performance bar
        // Guitar bars come from the sequencer clock, not from a pattern grid, and any partial
        // trailing bar is not counted.
        int totalBars = (int)(gp.LengthTicks / barTicks);
        int fillBarIdx = gp.Fill == null
            ? -1
            : gp.FillBar <= 0
                ? totalBars - 1
                : Math.Clamp(gp.FillBar - 1, 0, totalBars - 1);

        // Logging is limited to sections that have overrides or a fill, which keeps the common
        // path quiet.
        if (gp.PerBarStrumOverrides.Count > 0 || fillBarIdx >= 0)
        {
            var overrideBars = gp.PerBarStrumOverrides.Count == 0
                ? "none"
                : string.Join(",", gp.PerBarStrumOverrides.Keys);
            Logger.Debug(
                $"[guitar] BuildGuitarEvents section={gp.Name} hash={gp.GetHashCode():X} " +
                $"totalBars={totalBars} overrides={overrideBars} fillBar={fillBarIdx} " +
                $"sectionStart={sectionStart} defaultStrum={defaultStrum.Name}");
        }

        // With no fill, the whole section is emitted from one strum pattern.
        if (fillBarIdx < 0)
        {
            EmitGuitarMidi(gp, defaultStrum, voicing, fanOut, octave, fretNoise, sectionStart, scope, events);
            return;
        }

        long fillStart = fillBarIdx * barTicks;
        long fillEnd = fillStart + barTicks;

        // 1. Everything outside the fill bar.
        var nonFillMidi = gp.BuildMidiEvents(defaultStrum, voicing, fanOut, sectionVolume: 1f, octaveOffset: octave);
        if (fretNoise)
            nonFillMidi = FretNoiseEmitter.Process(nonFillMidi, gp.Name.GetHashCode());

        foreach (var m in nonFillMidi)
        {
            if (m is not MidiEvent.Note note) continue;
            // The fill bar is left out because the fill's events replace it.
            if (note.Tick >= fillStart && note.Tick < fillEnd) continue;

            long tick = note.Tick + sectionStart;
            if (scope.IsOutsideWindow(tick, tick + note.DurationTicks)) continue;

            events.Add(new ScheduledEvent(
                tick,
                track,
                note with { Tick = tick }));
        }

        // 2. Fill bar with its own strum pattern, if the fill carries one.
        var fillStrum = gp.Fill.StrumPatternOverride ?? defaultStrum;
        var fillMidi = gp.Fill.BuildMidiEvents(fillStrum, voicing, fanOut, sectionVolume: 1f, octaveOffset: octave);
        if (fretNoise)
            fillMidi = FretNoiseEmitter.Process(fillMidi, gp.Fill.Name.GetHashCode());

        foreach (var m in fillMidi)
        {
            if (m is not MidiEvent.Note note) continue;

            // Fill ticks are relative to the fill itself, so they are moved to the fill bar and
            // then to the section start.
            long tick = note.Tick + fillStart + sectionStart;
            if (scope.IsOutsideWindow(tick, tick + note.DurationTicks)) continue;

            events.Add(new ScheduledEvent(
                tick,
                track,
                note with { Tick = tick }));
        }
    }

    private static void EmitGuitarMidi(
        GuitarSectionPattern gp,
        StrumPattern strum,
        Tortarix.Theory.Guitar.VoicingStyle voicing,
        int fanOut,
        int octave,
        bool fretNoise,
        long sectionStart,
        ScheduleScope scope,
        List<ScheduledEvent> events)
    {
        var midi = gp.BuildMidiEvents(strum, voicing, fanOut, sectionVolume: 1f, octaveOffset: octave);
        if (fretNoise)
            midi = FretNoiseEmitter.Process(midi, gp.Name.GetHashCode());

        foreach (var m in midi)
        {
            if (m is not MidiEvent.Note note) continue;

            long tick = note.Tick + sectionStart;
            if (scope.IsOutsideWindow(tick, tick + note.DurationTicks)) continue;

            events.Add(new ScheduledEvent(
                tick,
                scope.Track,
                note with { Tick = tick }));
        }
    }

    private static void BuildWindEvents(
        WindPattern wp,
        long sectionStart,
        ScheduleScope scope,
        List<ScheduledEvent> events)
    {
        // Winds have no fill; the pattern's pitch-bend contour carries through to the
        // engine as plain PitchBend events.
        foreach (var midi in wp.BuildMidiEvents(1f))
        {
            long tick = midi.Tick + sectionStart;
            // Notes that start at or after the window end are dropped. Only notes get a lower
            // bound, so controllers and bends before the window still go out and carry state
            // forward.
            if (tick >= scope.EndTick) continue;

            switch (midi)
            {
                case MidiEvent.Note note:
                    // A note ending exactly at FromTick is still kept.
                    if (tick + note.DurationTicks < scope.FromTick) break;
                    events.Add(new ScheduledEvent(
                        tick,
                        scope.Track,
                        note with { Tick = tick }));
                    break;
                case MidiEvent.ControlChange cc:
                    events.Add(new ScheduledEvent(
                        tick,
                        scope.Track,
                        cc with { Tick = tick }));
                    break;
                case MidiEvent.PitchBend pb:
                    events.Add(new ScheduledEvent(
                        tick,
                        scope.Track,
                        pb with { Tick = tick }));
                    break;
            }
        }
    }

    private static void BuildBowedStringsEvents(
        BowedStringsPattern bp,
        long sectionStart,
        ScheduleScope scope,
        List<ScheduledEvent> events)
    {
        foreach (var midi in bp.BuildMidiEvents(1f))
        {
            long tick = midi.Tick + sectionStart;
            // Like winds, controllers before the window are kept so the controller state is right
            // when playback enters partway.
            if (tick >= scope.EndTick) continue;

            switch (midi)
            {
                case MidiEvent.Note note:
                    if (tick + note.DurationTicks < scope.FromTick) break;
                    events.Add(new ScheduledEvent(
                        tick,
                        scope.Track,
                        note with { Tick = tick }));
                    break;
                case MidiEvent.ControlChange cc:
                    events.Add(new ScheduledEvent(
                        tick,
                        scope.Track,
                        cc with { Tick = tick }));
                    break;
            }
        }
    }

  /// <summary>
  /// Tiles the preview's notes once per grid bar across the base slot. The base pattern's length,
  /// not the preview's, sets how many bars there are.
  /// </summary>
  private static void BuildPreviewEvents(
   DrumPattern preview,
   long slotTicks,
   long sectionStart,
   ScheduleScope scope,
   List<ScheduledEvent> events,
   HashSet<int>? skipNotes)
 {
  // Per-bar preview sections replace their slot outright. Their notes are emitted literally,
  // bar by bar, without probability, conditions, ratchets, micro-timing, swing or accents.
  var notes = preview.ToNoteEvents().ToList();

  long gridTicks = preview.GridTicks;
  int barsPerSlot = (int)(slotTicks / gridTicks);

  for (int bar = 0; bar < barsPerSlot; bar++)
  {
   long slot = bar * gridTicks;

   foreach (var note in notes)
   {
    if (skipNotes?.Contains(note.MidiNote) == true) continue;

    // A negative note start is clamped to 0, but its duration is left as it is.
    long tick = Math.Max(0, note.StartTick + slot + sectionStart);
    if (scope.IsOutsideWindow(tick, tick + note.DurationTicks)) continue;

    events.Add(new ScheduledEvent(tick, scope.Track, new MidiEvent.Note(
     tick,
     note.MidiNote,
     note.Velocity,
     note.DurationTicks,
     Midi.Articulation.Sustain,
     Sound: null)));
   }
  }
 }

    private static HashSet<int>? DrumNoteFilter(
        DrumPattern dp,
        IReadOnlySet<DrumVoiceRole>? onlyRoles,
        IReadOnlySet<DrumVoiceRole>? excludeRoles)
    {
        // With no role filter, null is returned so callers skip the lookup.
        if (onlyRoles == null && excludeRoles == null) return null;

        var mapped = new HashSet<int>();
        foreach (var voice in dp.Voices)
        {
            // A role filter excludes every voice outside onlyRoles and every voice inside
            // excludeRoles. A MIDI note shared with a kept voice is still skipped.
            if ((onlyRoles != null && !onlyRoles.Contains(voice.Role)) ||
                (excludeRoles != null && excludeRoles.Contains(voice.Role)))
                mapped.Add(voice.MidiNote);
        }

        return mapped.Count > 0 ? mapped : null;
    }

    /// <summary>
    /// Pairs a note with its index in the unsorted pattern, which the effect lanes are keyed on.
    /// </summary>
    private readonly record struct IndexedNote(NoteEvent Event, int OriginalIndex);
}
