/*
 * Plays a project in real time by turning its tracks into tick-sorted lists of note, audio-clip
 * and automation events and dispatching each one when the sequencer clock reaches its tick. Play
 * builds all three lists from a start tick, warms up the output, starts the clock and then a
 * background thread running SchedulerLoop. SchedulerLoop feeds every tick from the last one it
 * handled up to the clock's current tick into ProcessTick, which moves one cursor per list and
 * sends what is due to the MIDI output, the clip output and the callback properties. Notes that
 * are sounding wait in a pending list until their end tick, or until Stop or a loop-back releases
 * them. When a loop region is set, reaching its end rebuilds the lists from the loop start and
 * restarts the clock.
 */
using System.Runtime.InteropServices;
using Tortarix.Core;
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using MidiEvent = Tortarix.Sequencer.Midi.MidiEvent;

namespace Tortarix.Sequencer.Playback;

public sealed class PlaybackSequencer : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly Action? _onStart;
    private readonly Action? _onStop;
    private readonly IMidiOutput _output;
    /// <summary>
    /// Cursors into the effect, automation, clip and note lists: each holds the index of the next
    /// entry not yet dispatched, and goes back to 0 whenever its list is replaced.
    /// </summary>
    private int _automationIndex;
    private int _clipEventIndex;
    private bool _disposed;
    private int _effectIndex;
    private int _eventIndex;
    /// <summary>
    /// Caps the debug messages written by Fire; Play resets it, so each run logs at most a few skip
    /// or warning lines.
    /// </summary>
    private int _fireLogCount;
    private Thread? _schedulerThread;

    private List<ScheduledAutomationEvent> _automationSchedule = [];
    private List<ScheduledEffectChange> _effectSchedule = [];
    /// <summary>
    /// Last tick SchedulerLoop has passed to ProcessTick; -1 means no tick has been processed yet.
    /// </summary>
    private long _lastSchedulerTick = -1;

    private List<ScheduledClipEvent> _scheduledClipEvents = [];
    private List<ScheduledEvent> _scheduledEvents = [];

    private IReadOnlyList<SectionLayout> _sections = Array.Empty<SectionLayout>();
    private readonly ScheduleBuilder _scheduleBuilder = new();
    /// <summary>
    /// Notes that Fire started and that still await release at their end tick, together with the
    /// effect slots to restore at that point.
    /// </summary>
    private readonly List<PendingNoteOff> _pendingNoteOffs = [];
    private readonly List<Track> _tracks = [];

    public PlaybackSequencer(IMidiOutput output, Action? onStart = null, Action? onStop = null)
    {
        _output = output;
        _onStart = onStart;
        _onStop = onStop;
    }

    public SequencerClock Clock { get; } = new();

    public IPatternSource? PatternSource
    {
        get => _scheduleBuilder.PatternSource;
        // Null puts the project's own patterns back (CompositionService.Stop clears a draft source).
        set => _scheduleBuilder.PatternSource = value ?? ProjectPatternSource.Instance;
    }

    public double Bpm { get => Clock.Bpm; set => Clock.Bpm = value; }
    public bool IsPlaying => Clock.IsRunning;
    public LoopRegion? Loop { get; set; }

    public IReadOnlyList<Track> Tracks => _tracks;
    public IAudioClipOutput? ClipOutput { get; set; }
    public Action<int, AudioEffectSlot, int, float>? OnAutomationEvent { get; set; }

    /// <summary>Fired when a note with effect overrides enters processing.</summary>
    public Action<int, IReadOnlyList<NoteEffectOverride>>? OnNoteEffectApply { get; set; }
    /// <summary>Fired to revert effects on slots without automation after a note's sustain has ended.</summary>
    public Action<int, IReadOnlyList<AudioEffectSlot>>? OnNoteEffectRevert { get; set; }

    public Action<int, IReadOnlyList<AudioEffectSettings>>? OnSectionEffectChange { get; set; }
    public Action<Track, int>? OnNoteFired { get; set; }

    /// <summary>
    /// Rescans every track on each read, so solo changes made during playback apply from the next
    /// event onward.
    /// </summary>
    private bool AnySolo => _tracks.Exists(t => t.Solo);

    public void Dispose()
    {
        // The flag makes a second Dispose do nothing. Cancelling first lets SchedulerLoop leave
        // its loop even if the clock is still running, and Stop then waits for it.
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        Stop();
        _cts.Dispose();
        OnSectionEffectChange = null;
        OnNoteEffectApply = null;
        OnNoteEffectRevert = null;
        OnAutomationEvent = null;
        OnNoteFired = null;
    }

    public void AddTrack(Track track) => _tracks.Add(track);

    /// <summary>
    /// For each lane with points and a known parameter name, gathers global ticks: every authored
    /// point plus a sample every AutomationSampleInterval ticks inside each segment. Example:
    /// points at local 0 and 96 in a placement starting at 960 give ticks 960, 984, 1008, 1032 and
    /// 1056. Each tick from fromTick up to the loop end, inclusive, becomes one event carrying the
    /// lane value at that tick. Parameter 0 events then mark where the lane's range starts and
    /// ends. Wah trigger events are added last, and the whole list is sorted by tick.
    /// </summary>
    public List<ScheduledAutomationEvent> BuildAutomationSchedule(
        long fromTick, IReadOnlyList<SectionLayout> sections)
    {
        var events = new List<ScheduledAutomationEvent>();

        foreach (var track in _tracks)
        {
            foreach (var placement in track.Placements)
            {
                if (placement.AutomationLanes.Count == 0) continue;

                foreach (var lane in placement.AutomationLanes)
                {
                    if (lane.Points.Count == 0) continue;

                    var paramIndex = ParamNameToIndex(lane.ParameterName);
                    if (paramIndex < 0) continue;

                    // The sorted set drops an authored point that lands on a sample tick, so each
                    // tick yields one event, and it keeps the ticks in ascending order.
                    var localTicks = new SortedSet<long>();
                    foreach (var pt in lane.Points)
                    {
                        var globalTick = pt.Tick + placement.StartTick;
                        localTicks.Add(globalTick);
                    }

                    // Samples start one interval after each segment's start rather than on an
                    // absolute grid. A segment 24 ticks or shorter gets no samples, only its end
                    // points.
                    for (var i = 0; i < lane.Points.Count - 1; i++)
                    {
                        var segStart = lane.Points[i].Tick + placement.StartTick;
                        var segEnd = lane.Points[i + 1].Tick + placement.StartTick;
                        for (var t = segStart + AutomationSampleInterval; t < segEnd; t += AutomationSampleInterval)
                            localTicks.Add(t);
                    }

                    var loopEnd = Loop?.EndTick ?? long.MaxValue;
                    foreach (var tick in localTicks)
                    {
                        if (tick < fromTick || tick > loopEnd) continue;
                        var localTick = tick - placement.StartTick;
                        // The lane is read at the tick relative to its placement, because point
                        // ticks are stored local to the placement.
                        var v = lane.ValueAt(localTick);
                        if (v.HasValue)
                            events.Add(new ScheduledAutomationEvent(
                                tick, track.NativeTrackId, lane.Slot, paramIndex, v.Value));
                    }

                    var firstPt = lane.Points[0];
                    var lastPt = lane.Points[^1];
                    var firstPtGlobal = firstPt.Tick + placement.StartTick;
                    var lastPtGlobal = lastPt.Tick + placement.StartTick;
                    var localFromTick = fromTick - placement.StartTick;

                    // Starting strictly inside the placement skips all earlier events, so the
                    // state at fromTick is set directly. Outside the lane's point range parameter
                    // 0 is set to 0; inside it, parameter 0 is set to 1 and the lane's current
                    // value is sent.
                    if (fromTick > placement.StartTick && fromTick <= placement.EndTick)
                    {
                        if (localFromTick < firstPt.Tick || localFromTick > lastPt.Tick)
                        {
                            events.Add(new ScheduledAutomationEvent(
                                fromTick, track.NativeTrackId, lane.Slot, 0, 0f));
                        }
                        else
                        {
                            events.Add(new ScheduledAutomationEvent(
                                fromTick, track.NativeTrackId, lane.Slot, 0, 1f));
                            var fromValue = lane.ValueAt(localFromTick);
                            if (fromValue.HasValue)
                                events.Add(new ScheduledAutomationEvent(
                                    fromTick, track.NativeTrackId, lane.Slot, paramIndex, fromValue.Value));
                        }

                        // Starting before the first point still needs parameter 0 set to 1 when
                        // playback reaches that point.
                        if (localFromTick < firstPt.Tick && firstPtGlobal <= loopEnd)
                            events.Add(new ScheduledAutomationEvent(
                                firstPtGlobal, track.NativeTrackId, lane.Slot, 0, 1f));
                    }
                    else if (firstPt.Tick > 0)
                    {
                        var placementStart = placement.StartTick;
                        if (placementStart >= fromTick && placementStart <= loopEnd)
                            events.Add(new ScheduledAutomationEvent(
                                placementStart, track.NativeTrackId, lane.Slot, 0, 0f));
                        if (firstPtGlobal >= fromTick && firstPtGlobal <= loopEnd)
                            events.Add(new ScheduledAutomationEvent(
                                firstPtGlobal, track.NativeTrackId, lane.Slot, 0, 1f));
                    }

                    // A lane ending before its pattern does sets parameter 0 back to 0 at the last
                    // point. Example: last point at 384 in a 480-tick pattern placed at 960 gives
                    // an event at 1344.
                    if (lastPt.Tick < placement.Pattern.LengthTicks &&
                        lastPtGlobal >= fromTick && lastPtGlobal <= loopEnd)
                        events.Add(new ScheduledAutomationEvent(
                            lastPtGlobal, track.NativeTrackId, lane.Slot, 0, 0f));
                }
            }
        }

        AppendWahTriggerEvents(events, fromTick);

        // List.Sort is not stable, so events that share a tick may come out in any order relative
        // to each other.
        events.Sort((a, b) => a.Tick.CompareTo(b.Tick));
        return events;
    }

    /// <summary>
    /// For guitar tracks with wah enabled and a trigger mask other than None, drives parameter 4 of
    /// the Wah slot, the index ParamNameToIndex gives Macro2. Each placement first gets 0 at its
    /// start, or at fromTick when that is later. Then each resolved strum step in the window adds 1
    /// or 0, but only when the value differs from the previous one. A final 0 closes a placement
    /// that ends while the wah is still triggered.
    /// </summary>
    private void AppendWahTriggerEvents(List<ScheduledAutomationEvent> events, long fromTick)
    {
        var loopEnd = Loop?.EndTick ?? long.MaxValue;
        foreach (var track in _tracks)
        {
            if (track.Type != TrackType.Guitar) continue;
            var config = track.GetConfig<GuitarTrackConfig>();
            if (config is not { WahEnabled: true } || config.WahTriggers == WahTriggerTechniques.None) continue;

            foreach (var placement in track.Placements)
            {
                if (placement.Pattern is not GuitarSectionPattern guitar) continue;
                // Placements wholly before fromTick or starting at or after the loop end are
                // skipped.
                if (placement.EndTick < fromTick || placement.StartTick >= loopEnd) continue;

                var hasAuthoredTriggerLane = false;
                foreach (var lane in placement.AutomationLanes)
                {
                    if (lane.Slot == AudioEffectSlot.Wah && lane.ParameterName == "Macro2")
                    {
                        hasAuthoredTriggerLane = true;
                        break;
                    }
                }
                // An authored Wah Macro2 lane already controls this parameter through
                // BuildAutomationSchedule, so no generated triggers are added for that placement.
                if (hasAuthoredTriggerLane) continue;

                // The placement's own override wins, then the track config, then a default
                // pattern.
                var strumPattern = guitar.StrumPatternOverride ?? config.StrumPattern
                    ?? StrumPattern.SimpleFourOnFloor();

                // Starts at 0 to match the reset event just added, so the first matching step
                // emits a 1 and a non-matching first step emits nothing.
                var previous = 0f;
                events.Add(new ScheduledAutomationEvent(
                    Math.Max(placement.StartTick, fromTick),
                    track.NativeTrackId,
                    AudioEffectSlot.Wah,
                    4,
                    0f));

                foreach (var (localTick, step) in guitar.EnumerateResolvedSteps(strumPattern))
                {
                    var globalTick = placement.StartTick + localTick;
                    // Out-of-window steps do not update previous, so the first step inside the
                    // window is compared against the initial 0.
                    if (globalTick < fromTick || globalTick > loopEnd) continue;

                    var value = MatchesWahTrigger(step, config.WahTriggers) ? 1f : 0f;
                    if (value != previous)
                    {
                        events.Add(new ScheduledAutomationEvent(
                            globalTick,
                            track.NativeTrackId,
                            AudioEffectSlot.Wah,
                            4,
                            value));
                        previous = value;
                    }
                }

                var placementEnd = Math.Min(placement.EndTick, loopEnd);
                // The closing 0 is placed at the placement end clamped to the loop end, and is
                // skipped when that point is not after fromTick.
                if (placementEnd > fromTick && previous != 0f)
                {
                    events.Add(new ScheduledAutomationEvent(
                        placementEnd,
                        track.NativeTrackId,
                        AudioEffectSlot.Wah,
                        4,
                        0f));
                }
            }
        }
    }

    private static bool MatchesWahTrigger(StrumStep step, WahTriggerTechniques mask)
    {
        // Held sustain counts as a trigger whatever the technique, as long as the Held flag is
        // set.
        if (mask.HasFlag(WahTriggerTechniques.Held) && step.Sustain == SustainMode.Hold)
            return true;

        // Down and up strums trigger under Open, palm mute and muted notes trigger under Muted,
        // and every other technique triggers only through the Held rule above.
        return step.Technique switch
        {
            GuitarBassArticulation.StrumDown => mask.HasFlag(WahTriggerTechniques.Open),
            GuitarBassArticulation.StrumUp => mask.HasFlag(WahTriggerTechniques.Open),
            GuitarBassArticulation.PalmMute or GuitarBassArticulation.Muted => mask.HasFlag(WahTriggerTechniques.Muted),
            _ => false,
        };
    }

    public List<ScheduledClipEvent> BuildClipSchedule(
        long fromTick, IReadOnlyList<SectionLayout> sections)
    {
        // Without a clip output there is nothing to play clips on, so the schedule stays empty.
        if (ClipOutput == null) return [];

        var loopEnd = Loop?.EndTick ?? long.MaxValue;
        var events = new List<ScheduledClipEvent>();

        foreach (var track in _tracks)
        {
            if (track.Type is not (TrackType.AudioClip or TrackType.Voice)) continue;

            foreach (var placement in track.Placements)
            {
                var clips = ClipsFor(placement.Pattern);
                if (clips == null || placement.EndTick < fromTick ||
                    placement.StartTick >= loopEnd) continue;

                foreach (var clip in clips)
                {
                    // Every build, including the one at each loop pass, calls LoadClip for every
                    // clip in the window. A negative id means the clip could not be loaded, and it
                    // is left out.
                    var clipId = ClipOutput.LoadClip(clip.FilePath);
                    if (clipId < 0) continue;

                    // Schedule a Start at clip begin
                    // and a Stop at clip end (if it ends before the loop end).
                    var startTick = clip.StartTick + placement.StartTick;
                    var endTick = startTick + clip.DurationTicks;
                    // Clips that start at or after the loop end, or end before fromTick, are
                    // skipped. A clip already running at fromTick still gets its Start event, at
                    // its original start tick.
                    if (startTick >= loopEnd || endTick < fromTick) continue;
                    var playback = ClipPlayback.From(
                        clip, clip.TrimStartFrames, clip.TrimEndFrames);
                    events.Add(new ScheduledClipEvent(
                        startTick, track, new ClipEvent.Start(
                            startTick, clipId, clip.TrimStartFrames, playback)));

                    // A clip still playing at the loop end gets no Stop event here. The loop-back
                    // path in SchedulerLoop stops every clip.
                    if (endTick < loopEnd)
                    {
                        // The stop fade is never shorter than 10 ms; a missing or zero FadeOutMs
                        // gives 10 ms.
                        var stopFadeMs = Math.Max(10f, clip.Processing?.FadeOutMs ?? 0f);
                        var stopCurve = clip.Processing?.Curve ?? FadeCurve.Linear;
                        events.Add(new ScheduledClipEvent(
                            endTick, track, new ClipEvent.Stop(
                                endTick, clipId, stopFadeMs, stopCurve)));
                    }
                }
            }
        }

        events.Sort((a, b) => a.Tick.CompareTo(b.Tick));
        return events;
    }

    /// <summary>
    /// A voice pattern supplies a clip only once it has a rendered one; any other pattern type
    /// gives null and is skipped.
    /// </summary>
    private static IReadOnlyList<AudioClip>? ClipsFor(ITrackPattern pattern)
        => pattern switch
        {
            AudioClipPattern a => a.Clips,
            VoicePattern { Rendered: { } r } => [r],
            _ => null,
        };

    /// <summary>
    /// Note scheduling is delegated to the schedule builder, with the loop end, or no limit, as the
    /// cutoff.
    /// </summary>
    public List<ScheduledEvent> BuildSchedule(long fromTick, IReadOnlyList<SectionLayout> sections)
        => _scheduleBuilder.Build(_tracks, fromTick, Loop?.EndTick ?? long.MaxValue);

    public void Play(long fromTick = 0)
    {
        // Restarting while playing goes through Stop, so the stop callback runs before the start
        // callback. Otherwise any earlier scheduler thread is joined and leftover notes are
        // released.
        if (IsPlaying)
            Stop();
        else
        {
            _schedulerThread?.Join(TimeSpan.FromSeconds(1));
            StopPendingNotes();
        }
        _onStart?.Invoke();

        _scheduledEvents  = BuildSchedule(fromTick, _sections);
        _scheduledClipEvents = BuildClipSchedule(fromTick, _sections);
        _automationSchedule  = BuildAutomationSchedule(fromTick, _sections);
        _eventIndex = 0;
        _clipEventIndex = 0;
        _automationIndex = 0;
        _fireLogCount = 0;

        Logger.Debug($"[Sequencer] Play from tick {fromTick}, {_scheduledEvents.Count} scheduled events, {_tracks.Count} tracks, {_sections.Count} sections");
        foreach (var t in _tracks)
            Logger.Debug($"[Sequencer]   Track '{t.Name}' id={t.NativeTrackId} instrument='{t.InstrumentId}' muted={t.Muted} solo={t.Solo}");

        // Warm up the first notes of audible tracks synchronously
        var notesToWarm = _scheduledEvents
            .Where(e => !e.Track.Muted && (!AnySolo || e.Track.Solo))
            .ToList();
        // At 480 ticks per beat and 120 BPM this is 960 ticks per second, so notes within 4800
        // ticks of fromTick, about five seconds, are warmed up before the clock starts.
        var ticksPerSecond = Bpm / 60.0 * 480.0;
        var urgentThreshold = fromTick + (long)(ticksPerSecond * 5.0);
        var urgentNotes = notesToWarm.Where(e => e.Tick < urgentThreshold).ToList();
        var deferredNotes = notesToWarm.Where(e => e.Tick >= urgentThreshold).ToList();

        _output.WarmUp(urgentNotes);

        // Warm up remaining notes in background so first bar plays immediately
        if (deferredNotes.Count > 0)
            System.Threading.Tasks.Task.Run(() => _output.WarmUp(deferredNotes));

        // The clock must be running before the thread starts, because SchedulerLoop exits as soon
        // as the clock reports it is not running.
        Clock.Start(fromTick);

        _schedulerThread = new Thread(SchedulerLoop) { IsBackground = true, Name = "Tortarix.Scheduler", Priority = ThreadPriority.AboveNormal };
        _schedulerThread.Start();
    }

    public void RemoveTrack(Track track) => _tracks.Remove(track);

    /// <summary>
    /// The effect schedule is not built here. ProcessTick expects it in tick order, and the
    /// loop-back path rewinds its cursor so it replays on each pass.
    /// </summary>
    public void SetEffectSchedule(List<ScheduledEffectChange> schedule)
    {
        _effectSchedule = schedule;
        _effectIndex = 0;
    }

    public void SetSections(IReadOnlyList<SectionLayout> sections) => _sections = sections;

    public void Stop()
    {
        // Stopping the clock ends SchedulerLoop's while loop. Joining before releasing notes keeps
        // the thread from starting new ones afterward, as long as it exits within the one-second
        // wait.
        Clock.Stop();
        _schedulerThread?.Join(TimeSpan.FromSeconds(1));
        StopPendingNotes();

        ClipOutput?.StopAllClips();

        foreach (var track in _tracks)
        {
            var trackId = track.NativeTrackId;
            var instrId = track.InstrumentId ?? "";
            // Controller 64 is the MIDI sustain pedal; setting it to 0 together with a zero pitch
            // bend leaves no track held or bent.
            _output.SendCC(trackId, instrId, 64, 0);
            _output.PitchBend(trackId, instrId, 0);
        }

        _onStop?.Invoke();
    }

    // Internal helpers to preload schedules (avoid running scheduler thread)
    internal void LoadAutomationSchedule(List<ScheduledAutomationEvent> events)
    {
        _automationSchedule = events;
        _automationIndex = 0;
    }

    internal void LoadClipSchedule(List<ScheduledClipEvent> events)
    {
        _scheduledClipEvents = events;
        _clipEventIndex = 0;
    }

    /// <summary>
    /// Held notes belong to the old schedule, so they are released before the swap. The effect
    /// cursor is also rewound, while the effect list itself is kept.
    /// </summary>
    internal void LoadSchedule(List<ScheduledEvent> events)
    {
        StopPendingNotes();
        _scheduledEvents = events;
        _eventIndex = 0;
        _effectIndex = 0;
    }

    /// <summary>Applies every effect, automation, release, note and clip event due at or before the tick.</summary>
    internal bool ProcessTick(long currentTick)
    {
        while (_effectIndex < _effectSchedule.Count)
        {
            var evt = _effectSchedule[_effectIndex];
            if (evt.Tick > currentTick) break;
            _effectIndex++;
            OnSectionEffectChange?.Invoke(evt.NativeTrackId, evt.Effects);
        }

        while (_automationIndex < _automationSchedule.Count)
        {
            var evt = _automationSchedule[_automationIndex];
            if (evt.Tick > currentTick) break;
            _automationIndex++;
            OnAutomationEvent?.Invoke(evt.NativeTrackId, evt.Slot, evt.ParamIndex, evt.Value);
        }

        // Iterating backward lets RemoveAt run without skipping entries. Releases run before new
        // notes, so a note ending and restarting on the same tick is switched off first and then
        // on again.
        for (int i = _pendingNoteOffs.Count - 1; i >= 0; i--)
        {
            var p = _pendingNoteOffs[i];
            if (p.Tick <= currentTick)
            {
                _pendingNoteOffs.RemoveAt(i);
                // When the output was given the note's duration it ends the note itself, so the
                // entry is only removed and any effects reverted.
                if (!p.EngineAutoOff)
                    _output.NoteOff(p.Track.NativeTrackId, p.Track.InstrumentId ?? "", p.MidiNote);
                if (p.SlotsToRevert is { Count: > 0 })
                    RevertNoteEffects(p, currentTick);
            }
        }

        while (_eventIndex < _scheduledEvents.Count)
        {
            var evt = _scheduledEvents[_eventIndex];
            if (evt.Tick > currentTick) break;
            _eventIndex++;
            Fire(evt);
        }

        while (_clipEventIndex < _scheduledClipEvents.Count)
        {
            var evt = _scheduledClipEvents[_clipEventIndex];
            if (evt.Tick > currentTick) break;
            _clipEventIndex++;
            FireClip(evt);
        }

        // Playback counts as finished when the note, clip and automation lists are used up and no
        // note is held. The effect schedule plays no part in this.
        return _eventIndex >= _scheduledEvents.Count &&
               _pendingNoteOffs.Count == 0 &&
               _clipEventIndex >= _scheduledClipEvents.Count &&
               _automationIndex >= _automationSchedule.Count;
    }

    /// <summary>
    /// Collects, across all placements of the track, the non-empty lanes whose slot is one of the
    /// given slots. The break adds each lane at most once, and the result is null when nothing
    /// matches.
    /// </summary>
    private IReadOnlyList<AutomationLane>? FindAutomationLanesForSlots(
        Track track, IReadOnlyList<AudioEffectSlot> slots)
    {
        List<AutomationLane>? result = null;
        foreach (var placement in track.Placements)
        {
            if (placement.AutomationLanes.Count == 0) continue;
            foreach (var lane in placement.AutomationLanes)
            {
                if (lane.Points.Count == 0) continue;
                foreach (var slot in slots)
                {
                    if (lane.Slot == slot)
                    {
                        (result ??= []).Add(lane);
                        break;
                    }
                }
            }
        }
        return result;
    }

    private void Fire(ScheduledEvent evt)
    {
        // Mute and solo are checked when the event fires, so skipped notes add no pending
        // note-off.
        if (evt.Track.Muted)
        {
            if (_fireLogCount++ < 5)
                Logger.Debug("[Sequencer] Fire skipped — track '" + evt.Track.Name + "' is muted");
            return;
        }
        if (AnySolo && !evt.Track.Solo)
        {
            if (_fireLogCount++ < 5)
                Logger.Debug("[Sequencer] Fire skipped — track '" + evt.Track.Name + "' not solo (another track is solo)");
            return;
        }

        var trackId = evt.Track.NativeTrackId;
        var instrId = evt.Track.InstrumentId ?? "";
        // A missing instrument is only logged; the event is still sent with an empty id.
        if (string.IsNullOrEmpty(instrId))
        {
            if (_fireLogCount++ < 5)
                Logger.Debug("[Sequencer] WARNING: track '" + evt.Track.Name + "' has no instrument assigned — MIDI will be dropped");
        }

        IReadOnlyList<AudioEffectSlot>? touchedSlots = null;
        IReadOnlyList<AutomationLane>? overridingLanes = null;

        // Overrides are applied before the note is sent so the note sounds with them. The touched
        // slots and any lanes automating them travel with the pending note-off, so
        // RevertNoteEffects can restore those slots when the note ends.
        if (evt.EffectOverrides is { Count: > 0 })
        {
            OnNoteEffectApply?.Invoke(trackId, evt.EffectOverrides);
            touchedSlots = evt.EffectOverrides.Select(o => o.Slot).Distinct().ToArray();
            overridingLanes = FindAutomationLanesForSlots(evt.Track, touchedSlots);
        }

        switch (evt.Event)
        {
            case MidiEvent.Note n:
                OnNoteFired?.Invoke(evt.Track, n.MidiNote);
                if (n.Sound != null && _output is IPerHitSoundOutput per)
                    per.NoteOnWithSound(trackId, instrId, n.MidiNote, n.Velocity, n.Sound);
                else
                    _output.NoteOn(trackId, instrId, n.MidiNote, n.Velocity, n.Articulation, n.DurationTicks);
                // The flag is true when a duration was passed to the output, which tells
                // ProcessTick not to send its own NoteOff.
                _pendingNoteOffs.Add(new PendingNoteOff(n.EndTick, evt.Track, n.MidiNote, touchedSlots, overridingLanes, n.DurationTicks > 0));
                break;
            // A bare NoteOn creates no pending entry, so only a later NoteOff event for that note
            // releases it; StopPendingNotes does not cover it.
            case MidiEvent.NoteOn on:
                if (_fireLogCount++ < 20)
                    Logger.Debug($"[Sequencer] Fire NoteOn track='{evt.Track.Name}' instrument='{instrId}' note={on.MidiNote} vel={on.Velocity:F2}");
                OnNoteFired?.Invoke(evt.Track, on.MidiNote);
                _output.NoteOn(trackId, instrId, on.MidiNote, on.Velocity, Midi.Articulation.Sustain, 0);
                break;
            case MidiEvent.NoteOff off:
                // Dropping matching pending entries prevents a second release at their end tick,
                // and their effect reverts are dropped with them.
                _pendingNoteOffs.RemoveAll(p => p.Track == evt.Track && p.MidiNote == off.MidiNote);
                _output.NoteOff(trackId, instrId, off.MidiNote);
                break;
            case MidiEvent.ControlChange cc:
                _output.SendCC(trackId, instrId, cc.Controller, cc.Value);
                break;
            case MidiEvent.PitchBend pb:
                _output.PitchBend(trackId, instrId, pb.Value);
                break;
        }
    }

    private void FireClip(in ScheduledClipEvent evt)
    {
        if (ClipOutput == null) return;
        // The same mute and solo gating applies to Stop events, so a clip started before its track
        // was muted does not get its scheduled stop.
        if (evt.Track.Muted) return;
        if (AnySolo && !evt.Track.Solo) return;

        switch (evt.Event)
        {
            case ClipEvent.Start start:
                ClipOutput.StartClip(evt.Track.NativeTrackId, start.ClipId, start.Playback);
                break;
            case ClipEvent.Stop stop:
                ClipOutput.StopClip(evt.Track.NativeTrackId, stop.ClipId, stop.FadeMs, stop.Curve);
                break;
        }
    }

    /// <summary>
    /// Sends NoteOff for all 128 MIDI notes and resets pitch bend on every track. The pending list
    /// is cleared without reverting any note effects.
    /// </summary>
    private void PanicAllNotesOff()
    {
        _pendingNoteOffs.Clear();  // Clear pending note offs since we're turning all notes off
        foreach (var track in _tracks)
        {
            var trackId = track.NativeTrackId;
            var instrId = track.InstrumentId ?? "";
            for (var note = 0; note < 128; note++)
                _output.NoteOff(trackId, instrId, note);
            _output.PitchBend(trackId, instrId, 0);
        }
    }

    /// <summary>
    /// With the 480 ticks per beat used in Play this gives 20 automation samples per beat.
    /// </summary>
    internal const int AutomationSampleInterval = 24;

    private const int EnableParamIndex = 0;

    /// <summary>
    /// Only Macro0 to Macro2 have parameter slots, at indices 2 to 4. Any other name gives -1, and
    /// lanes with that name are skipped when scheduling.
    /// </summary>
    private static int ParamNameToIndex(string parameterName) => parameterName switch
    {
        "Macro0" => 2,
        "Macro1" => 3,
        "Macro2" => 4,
        _ => -1
    };

    /// <summary>
    /// For each slot the note touched, a lane that automates it has its current value sent again
    /// rather than being reverted. Slots without such a lane are gathered and passed to
    /// OnNoteEffectRevert in a single call.
    /// </summary>
    private void RevertNoteEffects(PendingNoteOff p, long currentTick)
    {
        List<AudioEffectSlot>? toActualRevert = null;

        foreach (var slot in p.SlotsToRevert!)
        {
            AutomationLane? lane = null;
            if (p.AutomationLanes != null)
            {
                foreach (var l in p.AutomationLanes)
                {
                    if (l.Slot == slot)
                    {
                        lane = l;
                        break;
                    }
                }
            }

            if (lane != null)
            {
                // The lane is read at tick minus placement start, as BuildAutomationSchedule
                // reads lanes.
                var localTick = currentTick;
                // Finds the placement holding this exact lane object; if several hold it, the last
                // one wins, and if none does, the global tick is used unchanged.
                foreach (var placement in p.Track.Placements)
                    foreach (var pl in placement.AutomationLanes)
                        if (ReferenceEquals(pl, lane)) localTick = currentTick - placement.StartTick;
                var value = lane.ValueAt(localTick);
                if (value != null)
                {
                    var paramIndex = ParamNameToIndex(lane.ParameterName);
                    if (paramIndex >= 0)
                        OnAutomationEvent?.Invoke(p.Track.NativeTrackId, slot, paramIndex, value.Value);
                }
            }
            else
            {
                (toActualRevert ??= []).Add(slot);
            }
        }

        if (toActualRevert is { Count: > 0 })
            OnNoteEffectRevert?.Invoke(p.Track.NativeTrackId, toActualRevert);
    }

    private void SchedulerLoop()
    {
        // SchedulerLoop runs on the scheduler thread and owns the cursors and pending list while
        // playing; Stop and Play touch them only after joining it.
        var ct = _cts.Token;
        _lastSchedulerTick = -1; // Reset to process from 0
        while (Clock.IsRunning && !ct.IsCancellationRequested)
        {
            try
            {
                var tick = Clock.CurrentTick;

                // === LOOP-BACK CHECK (must run first) ===
                if (Loop is { } loop && tick >= loop.EndTick)
                {
                    // Catch up events from (_lastSchedulerTick, loop.EndTick)
                    for (var catchupTick = _lastSchedulerTick + 1; catchupTick < loop.EndTick; catchupTick++)
                        ProcessTick(catchupTick);

                    // Build schedules for the NEXT iteration (fromTick = loop.StartTick)
                    var nextEvents = BuildSchedule(loop.StartTick, _sections);
                    var nextClips = BuildClipSchedule(loop.StartTick, _sections);
                    var nextAutomation = BuildAutomationSchedule(loop.StartTick, _sections);

                    // Activate next iteration's schedules
                    StopPendingNotes();
                    ClipOutput?.StopAllClips();
                    _scheduledEvents = nextEvents;
                    _scheduledClipEvents = nextClips;
                    _automationSchedule = nextAutomation;
                    _eventIndex = 0;
                    _clipEventIndex = 0;
                    _automationIndex = 0;
                    _effectIndex = 0;

                    // Reset clock to loop start — NEVER call Stop()
                    Clock.Start(loop.StartTick);

                    // The next pass starts processing exactly at the loop start.
                    _lastSchedulerTick = loop.StartTick - 1;  // Process from loop.StartTick next iteration
                    continue;
                }

                // Process normally (no loop-back)
                for (long t = _lastSchedulerTick + 1; t <= tick; t++)
                {
                    _lastSchedulerTick = t;
                    var playbackEnded = ProcessTick(t);
                    // Without a loop, draining every schedule stops the clock and ends the thread
                    // on its own.
                    if (playbackEnded && Loop is null)
                    {
                        Clock.Stop();
                        return; // exit scheduler loop naturally
                    }
                    // If playbackEnded && Loop != null, clock already reset by next iteration's
                    // loop-back check — do NOT call Stop()
                }

                // The thread polls the clock every millisecond rather than waiting on a timer.
                Thread.Sleep(1);
            }
            catch (Exception ex)
            {
                // Errors are logged and the loop keeps running from the next tick.
                Logger.Error($"[Sequencer] SchedulerLoop error: {ex.Message}");
                Thread.Sleep(1);
            }
        }
    }

    /// <summary>
    /// Sends NoteOff for every held note, including ones the output would have ended itself, and
    /// empties the list without reverting any note effects.
    /// </summary>
    private void StopPendingNotes()
    {
        foreach (var p in _pendingNoteOffs)
            _output.NoteOff(p.Track.NativeTrackId, p.Track.InstrumentId ?? "", p.MidiNote);
        _pendingNoteOffs.Clear();
    }
}
