using Tortarix.Audio;
using Tortarix.Audio.KiwiSynth;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Model;
using Xunit;

namespace Tortarix.Tests.Audio;

/// <summary>The built-in synth on the KiwiSynth stand-in that the build places beside the tests.</summary>
[Collection("Native host")]
public class KiwiSynthStandInTests
{
    [Fact]
    public void ABuiltInSynthInstrumentIsListedAssignedToATrackAndSoundsInAnOfflineRender()
    {
        using var audio = new AudioService();
        IKiwiSynthInstrumentSource source = audio.KiwiSynthManager;
        var bass = source.GetInstruments().First(i => i.MidiFamily == GeneralMidiFamily.Bass);
        var track = new Track("Bass");
        audio.InstrumentLoader.Load(track, bass);

        // One block is 2400 frames at 48 kHz, or 50 ms.
        Assert.True(audio.Host.BeginOfflineRender(48000, 2400));
        audio.MidiOutput.NoteOn(track.NativeTrackId, track.InstrumentId!, 45, 1f);

        Assert.True(audio.KiwiSynthManager.Available);
        Assert.StartsWith("synth:kiwisynth:", bass.Id);
        Assert.True(StandInHostTests.Peak(audio.Host) > 0.05f);
        audio.Host.EndOfflineRender();
    }

    [Fact]
    public void ASynthTrackComesBackFromItsSavedStateWithItsPresetAndEdits()
    {
        using var audio = new AudioService();
        var (loader, synth) = (audio.InstrumentLoader, audio.KiwiSynthManager);
        var pad = new Track("Pad");
        var blank = new Track("Blank");
        loader.Load(pad, synth.GetInstruments().First(i => i.MidiFamily == GeneralMidiFamily.SynthPad));
        loader.Load(blank, synth.GetInstruments().Single(i => i.Id == KiwiSynthEngineManager.NewSynthId));
        synth.SetMidiOutEnabled(pad.NativeTrackId, true);
        // Stores each track's synth state into its PluginState; the blank track serves as a state
        // that must differ.
        loader.CapturePluginStates([pad, blank]);

        // As a project load does: a track with its instrument id and saved state, not yet active.
        var reopened = new Track("Pad") { InstrumentId = pad.InstrumentId, PluginState = pad.PluginState };
        loader.Activate(reopened, null!);

        float[] Values(Track t) => Enumerable.Range(0, synth.GetParamCount()).Select(i => loader.GetParameterValue(t, i)).ToArray();
        // The midi_out parameter is looked up by its string id, not its position;
        // SetMidiOutEnabled set it to 1.
        var midiOut = Enumerable.Range(0, synth.GetParamCount()).Single(i => synth.GetParamInfo(i)!.StringId == "midi_out");
        Assert.True(reopened.NativeTrackId > 0);
        Assert.Equal(1f, Values(reopened)[midiOut]);
        Assert.Equal(Values(pad), Values(reopened));
        // Differing from the new-synth defaults shows that the values came from the saved state.
        Assert.NotEqual(Values(blank), Values(reopened));
    }
}
