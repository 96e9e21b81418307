using System.Runtime.InteropServices;
using Tortarix.Audio;
using Tortarix.Core;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Playback.Engine;

/// <summary>How far an export has got: the share of the song rendered, 0 to 1 (the one field chosen here).</summary>
internal readonly record struct ExportProgress(double Fraction);

/// <summary>
/// Bounces the project to an audio file through the native host's offline render. The notes,
/// controllers and clips of the arrangement go to the instruments at their exact frames while the
/// host renders the mix between them, and the mix goes to a WAV or MP3 writer.
/// </summary>
internal sealed class OfflineRenderService
{
    private const int SampleRate = 44100;
    private const int BlockSize = 512;
    /// <summary>AudioExportFormat: MP3 at 256 kbit/s, constant bit rate.</summary>
    private const int Mp3BitrateKbps = 256;
    /// <summary>Rendered past the song's end so releases ring out (chosen).</summary>
    private const double TailSeconds = 2;

    private readonly AudioService _audio;
    private readonly ProjectService _projects;
    private readonly TransportService _transport;

    public OfflineRenderService(AudioService audio, ProjectService projects, TransportService transport)
    {
        _audio = audio;
        _projects = projects;
        _transport = transport;
    }

    /// <summary>Only the native host renders offline; the silent fallback host cannot.</summary>
    public bool CanExport => _audio.NativeHostAvailable;

    /// <param name="exportAll">True renders every track; false leaves out what mute and solo silence.</param>
    public async Task ExportAsync(string path, AudioExportFormat format, bool exportAll,
        IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        // Live playback would fire its notes into the render, and temporary solos would skew it.
        if (_transport.IsPlaying) _transport.Stop();

        var project = _projects.Project;
        var tracks = project.Tracks;
        bool anySolo = tracks.Exists(t => t.Solo);
        bool Audible(Track t) => exportAll || (!t.Muted && (!anySolo || t.Solo));
        // Built from all tracks, since layers read their source's placements; filtered per event.
        var events = new ScheduleBuilder().Build(tracks, 0, long.MaxValue).Where(e => Audible(e.Track)).ToList();
        var clips = _audio.Sequencer.BuildClipSchedule(0, project.BuildSectionLayout()).Where(e => Audible(e.Track)).ToList();
        double framesPerTick = 60.0 / (project.Bpm * TickTiming.Ppq) * SampleRate;
        long totalFrames = (long)(project.TotalLengthTicks * framesPerTick) + (long)(TailSeconds * SampleRate);

        // Nothing after the render needs the caller's thread.
        await Task.Run(() => Render(path, format, events, clips, tick => (long)Math.Round(tick * framesPerTick),
            totalFrames, progress, ct), ct).ConfigureAwait(false);
    }

    private void Render(string path, AudioExportFormat format, List<ScheduledEvent> events, List<ScheduledClipEvent> clips,
        Func<long, long> frameAt, long totalFrames, IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        var host = _audio.Host;
        var output = _audio.MidiOutput;
        // Releases due, as (frame, track, note).
        var pending = new List<(long Frame, Track Track, int Note)>();
        void Release((long Frame, Track Track, int Note) p) => output.NoteOff(p.Track.NativeTrackId, p.Track.InstrumentId ?? "", p.Note);

        void Fire(ScheduledEvent evt)
        {
            var track = evt.Track;
            int id = track.NativeTrackId;
            string instrument = track.InstrumentId ?? "";
            switch (evt.Event)
            {
                case MidiEvent.Note n:
                    // No duration goes to the engine (the SFZ engine would time it on the wall
                    // clock): the release below ends the note at its own frame.
                    if (n.Sound != null && output is IPerHitSoundOutput perHit)
                        perHit.NoteOnWithSound(id, instrument, n.MidiNote, n.Velocity, n.Sound);
                    else
                        output.NoteOn(id, instrument, n.MidiNote, n.Velocity, n.Articulation);
                    pending.Add((frameAt(n.EndTick), track, n.MidiNote));
                    break;
                case MidiEvent.NoteOn on:
                    output.NoteOn(id, instrument, on.MidiNote, on.Velocity);
                    break;
                case MidiEvent.NoteOff off:
                    pending.RemoveAll(p => p.Track == track && p.Note == off.MidiNote);
                    output.NoteOff(id, instrument, off.MidiNote);
                    break;
                case MidiEvent.ControlChange cc:
                    output.SendCC(id, instrument, cc.Controller, cc.Value);
                    break;
                case MidiEvent.PitchBend pb:
                    output.PitchBend(id, instrument, pb.Value);
                    break;
            }
        }

        void FireClip(ScheduledClipEvent evt)
        {
            if (evt.Event is ClipEvent.Start start)
                _audio.Sequencer.ClipOutput!.StartClip(evt.Track.NativeTrackId, start.ClipId, start.Playback);
            else if (evt.Event is ClipEvent.Stop stop)
                _audio.Sequencer.ClipOutput!.StopClip(evt.Track.NativeTrackId, stop.ClipId, stop.FadeMs, stop.Curve);
        }

        // Voices left over from live playing would sound in the render.
        host.StopAllSamples();
        host.StopAllClips();
        if (!host.BeginOfflineRender(SampleRate, BlockSize))
            throw new InvalidOperationException("The audio host cannot render offline.");
        var left = new float[BlockSize];
        var right = new float[BlockSize];
        var pinLeft = GCHandle.Alloc(left, GCHandleType.Pinned);
        var pinRight = GCHandle.Alloc(right, GCHandleType.Pinned);
        try
        {
            using var writer = format == AudioExportFormat.Mp3
                ? new LameMp3FileWriter(path, SampleRate, Mp3BitrateKbps)
                : (IAudioFileWriter)new WavFileWriter(path, SampleRate);
            int ei = 0, ci = 0, percent = -1;
            for (long frame = 0; frame < totalFrames;)
            {
                ct.ThrowIfCancellationRequested();
                // Releases before new notes, as the sequencer orders one tick.
                for (int i = pending.Count - 1; i >= 0; i--)
                    if (pending[i].Frame <= frame) { Release(pending[i]); pending.RemoveAt(i); }
                for (; ei < events.Count && frameAt(events[ei].Tick) <= frame; ei++) Fire(events[ei]);
                for (; ci < clips.Count && frameAt(clips[ci].Tick) <= frame; ci++) FireClip(clips[ci]);

                // Render up to the next event, so every one lands on its own frame.
                long next = Math.Min(frame + BlockSize, totalFrames);
                if (ei < events.Count) next = Math.Min(next, frameAt(events[ei].Tick));
                if (ci < clips.Count) next = Math.Min(next, frameAt(clips[ci].Tick));
                foreach (var p in pending) next = Math.Min(next, p.Frame);
                int count = (int)(next - frame);
                if (count > 0)
                {
                    host.RenderBlock(pinLeft.AddrOfPinnedObject(), pinRight.AddrOfPinnedObject(), count);
                    writer.WriteStereoBlock(left, right, count);
                }
                frame = next;
                int done = (int)(100 * frame / totalFrames);
                if (done != percent) progress?.Report(new ExportProgress((percent = done) / 100.0));
            }
        }
        catch
        {
            // A cancelled or failed export leaves no half-written file.
            File.Delete(path);
            throw;
        }
        finally
        {
            foreach (var p in pending) Release(p);
            host.EndOfflineRender();
            pinLeft.Free();
            pinRight.Free();
        }
    }
}
