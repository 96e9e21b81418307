using System.Runtime.InteropServices;
using Tortarix.Audio;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;
using Xunit;

namespace Tortarix.Tests.Audio;

/// <summary>A Kiwipulse drum track through AudioService on the native host and drum engine stand-ins.</summary>
[Collection("Native host")] // one host per process: its tests take turns
public class KiwipulseStandInTests
{
    private const int Rate = 48000, Block = 1200; // 25 ms, 24 ticks at 120 BPM

    private static (AudioService Audio, Track Track) StartWithKit()
    {
        var audio = new AudioService();
        var track = new Track("Drums") { Type = TrackType.Drums };
        audio.InstrumentLoader.Load(track, KiwipulseInstrument.Info);
        return (audio, track);
    }

    /// <summary>Renders the given number of blocks offline; before each, the sequencer fires what is
    /// due by the block's first frame (as its scheduler thread does in time). Returns each block's peak.</summary>
    private static float[] Render(AudioService audio, int blocks)
    {
        var peaks = new float[blocks];
        var l = new float[Block];
        var r = new float[Block];
        Assert.True(audio.Host.BeginOfflineRender(Rate, Block));
        for (var b = 0; b < blocks; b++)
        {
            audio.Sequencer.ProcessTick(b * 24L);
            var pl = GCHandle.Alloc(l, GCHandleType.Pinned);
            var pr = GCHandle.Alloc(r, GCHandleType.Pinned);
            try { Assert.True(audio.Host.RenderBlock(pl.AddrOfPinnedObject(), pr.AddrOfPinnedObject(), Block)); }
            finally { pl.Free(); pr.Free(); }
            peaks[b] = l.Concat(r).Max(Math.Abs);
        }
        audio.Host.EndOfflineRender();
        return peaks;
    }

    [Fact]
    public void ADrumTrackPlaysItsPatternOnTheKitIntoAnOfflineRender()
    {
        var (audio, track) = StartWithKit();
        using (audio)
        {
            Assert.IsType<NativeKiwipulseHost>(audio.Kiwipulse);
            Assert.True(track.NativeTrackId > 0);
            var session = audio.Kiwipulse.SessionFor(track);
            var drums = session.Drums;
            Assert.Equal(Enumerable.Range(60, 8), drums.Select(d => d.MidiNote));
            Assert.Equal(8, drums.Select(d => d.Name).Where(n => n != "").Distinct().Count());

            // The lanes are the kit's pads; the kick sounds on step 0, the snare on step 8 (one second).
            var beat = new DrumPattern(drums.Select(d => new DrumVoice(DrumVoiceRole.Percussion, d.MidiNote, d.Name)).ToArray());
            beat.Steps[0, 0] = true;
            beat.Steps[1, 8] = true;
            track.AddPlacement(new PatternPlacement(beat, 0));
            audio.Sequencer.AddTrack(track);
            audio.Sequencer.LoadSchedule(audio.Sequencer.BuildSchedule(0, []));

            var peaks = Render(audio, 80);

            Assert.True(peaks[0] > 0.1f);
            Assert.All(peaks[20..40], p => Assert.Equal(0f, p)); // the kick has died away; the snare is not early
            Assert.True(peaks[40] > 0.1f);
            Assert.All(peaks[60..], p => Assert.Equal(0f, p));
            Assert.Equal(new KiwipulseStats(Queued: 2, Played: 2, Dropped: 0, Late: 0, Flushed: 0), session.Stats);
        }
    }

    [Fact]
    public void TheKitAndItsMacrosAreSavedWithTheTrackAndRestoredIntoAPlayingEngine()
    {
        var (audio, track) = StartWithKit();
        using (audio)
        {
            var saved = audio.Kiwipulse.SessionFor(track);
            saved.SetMacro(1, 0.9f); // Decay: hits ring about three times longer
            var drums = saved.Drums;
            var macros = saved.Macros;

            audio.InstrumentLoader.CapturePluginStates([track]); // as the project is saved
            audio.InstrumentLoader.Unload(track);
            Assert.False(audio.Kiwipulse.SessionFor(track).HasKit);
            audio.InstrumentLoader.Activate(track, null!); // as the project is opened; the kit needs no library

            var restored = audio.Kiwipulse.SessionFor(track);
            Assert.NotSame(saved, restored);
            Assert.Equal(drums, restored.Drums);
            Assert.Equal(macros, restored.Macros);
            Assert.Equal(0.9f, restored.Macros[1].Value);

            audio.MidiOutput.NoteOn(track.NativeTrackId, track.InstrumentId!, 60, 1f);
            var peaks = Render(audio, 40);
            Assert.True(peaks[0] > 0.1f);
            Assert.True(peaks[24] > 0f); // 0.6 s on: past the kick's own 0.35 s decay
            Assert.Equal(1u, restored.Stats.Played);
        }
    }
}
