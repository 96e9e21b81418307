/*
 * Starts and stops playback of the composition service and keeps the audio engine's timing, synth
 * manager, Kiwipulse and native host in step with the project tempo and track gain and pan through
 * message-bus subscriptions. Every play variant prepares a section, loop or temporary solo and
 * then goes through Play, which pushes the tempo to each engine part, starts the composition and
 * starts a playhead timer. The timer calls Stop once the composition stops by itself or passes the
 * requested stop tick. Stop undoes any temporary solos, and each toggle method stops if anything
 * is playing and otherwise starts.
 */
using Avalonia.Threading;
using Tortarix.Audio;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;
using System;
using System.Collections.Generic;

namespace Tortarix.UI.Playback.Engine;

internal sealed class TransportService : ITransportControl
{
    private readonly AudioService _audio;
    private readonly IMessageBus _bus;
    private readonly CompositionService _compositionService;
    private readonly DispatcherTimer _playheadTimer;
    private readonly ProjectService _projectService;
    /// <summary>
    /// Zero means no stop point; each Play call overwrites it.
    /// </summary>
    private long _stopAtTick;
    /// <summary>
    /// Tracks soloed by this service rather than by the user; RestoreTempSolo clears exactly these.
    /// </summary>
    private readonly List<Track> _tempSoloTracks = [];

    public TransportService(CompositionService compositionService, ProjectService projectService, AudioService audio, IMessageBus bus)
    {
        _compositionService = compositionService;
        _projectService = projectService;
        _audio = audio;
        _bus = bus;

        bus.Subscribe<ProjectLoadedMessage>(_ =>
        {
            _audio.Timing.Bpm = _projectService.Project.Bpm;
            _audio.KiwiSynthManager.SetBpm(_projectService.Project.Bpm, IsPlaying);
            foreach (var track in _projectService.Project.Tracks)
            {
                // Tracks without a positive native id have no host-side track, so gain and pan are
                // not sent for them.
                if (track.NativeTrackId <= 0)
                    continue;

                _audio.Host.SetTrackGain(track.NativeTrackId, track.Volume);
                _audio.Host.SetTrackPan(track.NativeTrackId, track.Pan);
            }
        });

        bus.Subscribe<BpmChangedMessage>(msg =>
        {
            _audio.Timing.Bpm = msg.Bpm;
            _audio.KiwiSynthManager.SetBpm(msg.Bpm, IsPlaying);
            // Unlike the project-loaded handler, a tempo change also updates the Kiwipulse
            // transport.
            _audio.Kiwipulse.SetTransport(msg.Bpm, IsPlaying);
        });
        bus.Subscribe<TrackVolumeChangedMessage>(msg =>
        {
            if (msg.Track.NativeTrackId > 0)
                _audio.Host.SetTrackGain(msg.Track.NativeTrackId, msg.Volume);
        });
        bus.Subscribe<TrackPanChangedMessage>(msg =>
        {
            if (msg.Track.NativeTrackId > 0)
                _audio.Host.SetTrackPan(msg.Track.NativeTrackId, msg.Pan);
        });

        // Roughly 60 checks per second of the composition's playing state and playhead.
        _playheadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _playheadTimer.Tick += (_, _) =>
        {
            if (!_compositionService.IsPlaying)
            {
                // Stop also halts this timer, so the tick handler stops firing once playback has
                // ended.
                Stop();
                return;
            }

            var playhead = _compositionService.RelativePlayheadTick;
            // The playhead is relative, so with a stop tick of 1920 a playhead of 1925 stops
            // playback; a zero stop tick never stops it.
            if (_stopAtTick > 0 && playhead >= _stopAtTick)
                Stop();
        };
    }

    public bool IsPlaying => _compositionService.IsPlaying;

    /// <summary>The project's tempo (the recording count-in beats to it).</summary>
    public double Bpm => _projectService.Project.Bpm;

    public void ToggleTrackSolo(Track track, long fromTick = 0, long stopAtTick = 0)
    {
        // Any running playback is stopped, even one started for other tracks, instead of switching
        // to these.
        if (IsPlaying)
        {
            Stop();
            return;
        }
        PlayTrackSolo(track, fromTick, stopAtTick);
    }

    public void ToggleTracksSolo(IReadOnlyList<Track> tracks, long fromTick = 0, long stopAtTick = 0)
    {
        if (IsPlaying)
        {
            Stop();
            return;
        }
        PlayTracksSolo(tracks, fromTick, stopAtTick);
    }

    public void Stop()
    {
        // The composition is stopped before queued Kiwipulse hits are flushed and its transport is
        // marked stopped, so no hits are left to sound after playback.
        _compositionService.Stop();
        _audio.Kiwipulse.FlushQueuedHits();
        _audio.Kiwipulse.SetTransport(_projectService.Project.Bpm, playing: false);
        RestoreTempSolo();
        _playheadTimer.Stop();
    }

    public void TogglePlayPause()
    {
        if (IsPlaying) Stop();
        else PlayFullSong();
    }

    public void SkipSection(int direction)
    {
        var sections = _projectService.Project.Structure.Sections;
        if (sections.Count == 0) return;
        var currentId = _compositionService.CurrentSection?.Id;
        var idx = sections.FindIndex(s => s.Id == currentId);
        // When the current section is null or not in the list, the skip counts from the first
        // section.
        if (idx < 0) idx = 0;
        // The result is clamped to the section range, so any direction value lands on the first or
        // last section. For example, idx 1, direction -5 gives 0. With no sections nothing is
        // selected.
        var next = Math.Clamp(idx + direction, 0, sections.Count - 1);
        _compositionService.SelectSection(sections[next]);
        // Restarting uses Play's defaults, so playback begins at tick 0 of the new section and any
        // stop tick or loop is dropped, while temporary solos stay in place.
        if (IsPlaying) Play();
    }

    public void Play(long fromTick = 0, long stopAtTick = 0, LoopRegion? loop = null)
    {
        var bpm = _projectService.Project.Bpm;
        _stopAtTick = stopAtTick;
        _audio.Timing.Bpm = bpm;
        _audio.KiwiSynthManager.SetBpm(bpm, isPlaying: true);
        // The native host tempo is set only when the host is available; the other engine parts
        // always receive it.
        if (_audio.NativeHostAvailable)
            _audio.Host.SetTempo(bpm);
        _audio.Kiwipulse.FlushQueuedHits();
        _audio.Kiwipulse.SetTransport(bpm, playing: true);
        _compositionService.Play(bpm, loop, fromTick);
        _playheadTimer.Start();
    }

    public void PlayFullSong()
    {
        var sections = _projectService.Project.Structure.Sections;
        if (sections.Count == 0) return;
        // The cursor is an arrangement-wide tick turned into a section plus an offset. With two
        // sections of 3840 ticks and a cursor of 5000, the second section is chosen with fromTick
        // 1160; a cursor past the end keeps the first section and the unchanged cursor.
        var cursor = _compositionService.ArrangementCursorTick;
        long accum = 0;
        var target    = sections[0];
        var fromTick  = cursor;
        for (var i = 0; i < sections.Count; i++)
        {
            if (cursor < accum + sections[i].LengthTicks) { target = sections[i]; fromTick = cursor - accum; break; }
            accum += sections[i].LengthTicks;
        }
        _compositionService.SelectSection(target);
        Play(fromTick);
    }

    public void PlayTrackSolo(Track track, long fromTick = 0, long stopAtTick = 0)
    {
        PlayTracksSolo([track], fromTick, stopAtTick);
    }

    public void PlayTracksSolo(IReadOnlyList<Track> tracks, long fromTick = 0, long stopAtTick = 0)
    {
        // Earlier temporary solos are undone first so solos from a previous audition do not build
        // up.
        RestoreTempSolo();
        SoloForPlayback(tracks);
        Play(fromTick, stopAtTick);
    }

    public void PlayTrackLoop(Track track, long fromTick, long loopLengthTicks)
    {
        RestoreTempSolo();
        SoloForPlayback([track]);
        // The loop spans fromTick to fromTick plus the length, with no stop tick, so it repeats
        // until stopped.
        Play(fromTick, 0, new LoopRegion(fromTick, fromTick + loopLengthTicks));
    }

    public void ToggleAuditionLoop(Track track, long fromTick, long loopLengthTicks)
    {
        if (IsPlaying)
        {
            Stop();
            return;
        }
        PlayTrackLoop(track, fromTick, loopLengthTicks);
    }

    public void ToggleDraftAudition(IPatternSource source, IReadOnlyList<Track> tracks, long loopLengthTicks)
    {
        if (IsPlaying)
        {
            Stop();
            return;
        }
        // An empty track list or a non-positive loop length makes this a no-op instead of starting
        // playback.
        if (tracks.Count == 0 || loopLengthTicks <= 0)
            return;
        RestoreTempSolo();
        SoloForPlayback(tracks);
        // The pattern source is handed to the composition service before Play, and the loop covers
        // ticks 0 up to the given length.
        _compositionService.PlayFrom(source);
        Play(0, 0, new LoopRegion(0, loopLengthTicks));
    }

    /// <summary>Solos the tracks for this playback only; a track already soloed by hand is left as it is.</summary>
    private void SoloForPlayback(IEnumerable<Track> tracks)
    {
        foreach (var track in tracks)
        {
            if (track.Solo) continue;
            _tempSoloTracks.Add(track);
            track.Solo = true;
        }
    }

    private void RestoreTempSolo()
    {
        // Only tracks this service soloed are unsoloed; a solo the user set by hand survives.
        foreach (var track in _tempSoloTracks)
            track.Solo = false;
        _tempSoloTracks.Clear();
    }
}
