using System.Runtime.InteropServices;
using Tortarix.Audio;
using Tortarix.Audio.Vst3;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Model;
using Xunit;

namespace Tortarix.Tests.Audio;

/// <summary>AudioService on the native host stand-in that the build places beside the tests.</summary>
[Collection("Native host")] // one host per process: its tests take turns
public class StandInHostTests
{
    private const int Rate = 48000, Block = 2400;

    private static (AudioService Audio, Track Track) StartWithSynth()
    {
        var audio = new AudioService();
        var track = new Track("Synth");
        audio.InstrumentLoader.Load(track, new InstrumentInfo("builtin:tr909", "909", InstrumentFormatType.Synth, "",
            GeneralMidiFamily.Drums, "", "", "", Tier.Free, "", "", false, []));
        return (audio, track);
    }

    private static float Peak(INativeHost host)
    {
        var l = new float[Block];
        var r = new float[Block];
        var pl = GCHandle.Alloc(l, GCHandleType.Pinned);
        var pr = GCHandle.Alloc(r, GCHandleType.Pinned);
        try { Assert.True(host.RenderBlock(pl.AddrOfPinnedObject(), pr.AddrOfPinnedObject(), Block)); }
        finally { pl.Free(); pr.Free(); }
        return l.Concat(r).Max(Math.Abs);
    }

    [Fact]
    public void TheEngineStartsAndAPlayedNoteSoundsInAnOfflineRender()
    {
        var (audio, track) = StartWithSynth();
        using (audio)
        {
            audio.MidiOutput.NoteOn(track.NativeTrackId, track.InstrumentId!, 69, 1f);

            Assert.True(audio.NativeHostAvailable);
            Assert.IsType<NativeHostAdapter>(audio.Host);
            Assert.True(audio.Host.BeginOfflineRender(Rate, Block));
            Assert.Equal(Rate, audio.Host.GetHostSampleRate());
            Assert.True(Peak(audio.Host) > 0.1f);
            audio.Host.EndOfflineRender();
        }
    }

    [Fact]
    public void AStoppedNoteFallsSilent()
    {
        var (audio, track) = StartWithSynth();
        using (audio)
        {
            audio.MidiOutput.NoteOn(track.NativeTrackId, track.InstrumentId!, 69, 1f);
            audio.MidiOutput.NoteOff(track.NativeTrackId, track.InstrumentId!, 69);

            audio.Host.BeginOfflineRender(Rate, Block);
            Peak(audio.Host); // the release tail
            Assert.Equal(0f, Peak(audio.Host));
            audio.Host.EndOfflineRender();
        }
    }
}
