/*
 * Drives AudioService against the RecordingHost double, so each test can read back the native
 * calls and their arguments. The tests cover MIDI routing, SFZ region choice, effect encoding and
 * clip scheduling. Each test builds a fresh host and service and acts through the service's MIDI
 * output, an effect service or its sequencer. It then picks out the recorded calls by name with
 * Of. The last test makes the double's Init fail and checks that the service swaps in another host
 * and sends the double nothing beyond Init.
 */
using Tortarix.Audio;
using Tortarix.Audio.Effects;
using Tortarix.Audio.Vst3;
using Tortarix.Core;
using Tortarix.Core.Effects;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Xunit;

namespace Tortarix.Tests.Audio;

public class AudioServiceTests
{
    /// <summary>
    /// Resolved against the test run's base directory, so the Data folder has to sit beside the
    /// built tests.
    /// </summary>
    private static string SfzPath => Path.Combine(AppContext.BaseDirectory, "Data", "Audio", "keys.sfz");

    /// <summary>
    /// Loads the SFZ file under the instrument id "keys" onto a fresh track through the service's
    /// loader. Tests then send notes to the returned track's NativeTrackId with that same
    /// instrument id.
    /// </summary>
    private static Track LoadSfz(AudioService audio)
    {
        var track = new Track("Keys");
        audio.InstrumentLoader.Load(track, new InstrumentInfo("keys", "Keys", InstrumentFormatType.Sfz, SfzPath,
            GeneralMidiFamily.Piano, "", "", "", Tier.Free, "", "", false, []));
        return track;
    }

    [Fact]
    public void Router_SendsNotesControllersAndBendsToTheEngineOwningEachInstrument()
    {
        var (host, record) = RecordingHost.Create();
        using var audio = new AudioService(host);
        var sfz = LoadSfz(audio);
        // Drops the calls made while loading, so the order check below sees only the calls that
        // the routed messages cause.
        record.Calls.Clear();

        // Tracks 3 to 6 were never loaded, so these calls show routing by instrument id alone. The
        // vst3 and builtin ids reach NoteOn, SendCC and PitchBend, while "keys" on the SFZ track
        // reaches the sample calls.
        audio.MidiOutput.NoteOn(3, "vst3:abc", 64, 0.5f);
        audio.MidiOutput.SendCC(3, "vst3:abc", 1, 90);
        audio.MidiOutput.PitchBend(4, "builtin:tr909", 300);
        audio.MidiOutput.NoteOn(5, "synth:kiwisynth:init", 60, 1f);
        audio.MidiOutput.NoteOn(6, "kiwipulse:kit", 60, 1f);
        audio.MidiOutput.NoteOn(sfz.NativeTrackId, "keys", 60, 0.9f);
        audio.MidiOutput.SendCC(sfz.NativeTrackId, "keys", 11, 127);
        audio.MidiOutput.PitchBend(sfz.NativeTrackId, "keys", 8191);

        // No track loaded a KiwiSynth or Kiwipulse instrument, so their notes reach no host call.
        Assert.Equal(["NoteOn", "SendCC", "PitchBend", "LoadSample", "PlaySample", "SetSampleExpression", "SetSamplePitchBend"],
            record.Calls.Select(c => c.Name).Where(n => n != "GetHostSampleRate" && n != "GetCurrentProgramName"));
        // The velocity arrives as a float followed by 0, the CC number and value as bytes, and the
        // bend as a short. The expected arrays carry those types so that Assert.Equal matches.
        Assert.Equal([3, 64, 0.5f, 0], record.Of("NoteOn")[0]);
        Assert.Equal([3, (byte)1, (byte)90], record.Of("SendCC")[0]);
        Assert.Equal([4, (short)300], record.Of("PitchBend")[0]);
        Assert.Equal(sfz.NativeTrackId, record.Of("PlaySample")[0][0]);
        // CC 11 at 127 becomes an expression of 127 / 127 = 1f.
        Assert.Equal([sfz.NativeTrackId, 1f], record.Of("SetSampleExpression")[0]);
        // 8191 bends up by the instrument's default 200 cents: a whole tone.
        Assert.Equal(MathF.Pow(2f, 2f / 12f), (float)record.Of("SetSamplePitchBend")[0][1]!, 4);
    }

    [Fact]
    public void Sfz_PlaysTheRegionOfTheNoteVelocityAndKeyswitch()
    {
        var (host, record) = RecordingHost.Create();
        using var audio = new AudioService(host);
        var track = LoadSfz(audio);
        var id = track.NativeTrackId;
        // Maps the i-th PlaySample call to a file name. Its second argument is a sample id from
        // the double, which counts from 1, so id - 1 indexes Loaded.
        string Played(int i) => Path.GetFileName(record.Loaded[(int)record.Of("PlaySample")[i][1]! - 1]);

        audio.MidiOutput.NoteOn(id, "keys", 60, 0.3f);
        audio.MidiOutput.NoteOn(id, "keys", 62, 0.9f);
        audio.MidiOutput.NoteOn(id, "keys", 80, 0.9f); // outside every region
        audio.MidiOutput.NoteOn(id, "keys", 25, 1f);   // keyswitch: selects the second group, sounds nothing
        audio.MidiOutput.NoteOn(id, "keys", 50, 0.9f);
        audio.MidiOutput.NoteOff(id, "keys", 50);

        // The loader gave this SFZ track a native id above 10000.
        Assert.True(id > 10000);
        // Three of the five notes sound: 60 at 0.3 gives soft.wav, 62 at 0.9 gives loud.wav, and
        // 50 after the keyswitch gives short.wav from the second group.
        Assert.Equal(["soft.wav", "loud.wav", "short.wav"], Enumerable.Range(0, 3).Select(Played));
        // The key centre comes from the region, not from the played note: 62 still reports 60.
        Assert.Equal([60, 60, 57], record.Of("PlaySample").Select(p => ((SampleMix)p[3]!).PitchKeyCenter));
        Assert.Equal(0.02f, ((SampleEnvelope)record.Of("PlaySample")[0][4]!).ReleaseSeconds);
        // Expected gain for velocity 0.9: -6 + 40 * log10(0.9) ≈ -6 - 1.83 = -7.83 dB, and
        // 10^(-7.83 / 20) ≈ 0.406.
        var loud = (SampleMix)record.Of("PlaySample")[1][3]!;        Assert.Equal(MathF.Pow(10f, (-6f + 40f * MathF.Log10(0.9f)) / 20f), loud.Volume, 4);
        // The second group's region releases over 0.5 s, while the first region's release is 0.02
        // s.
        Assert.Equal(0.5f, ((SampleEnvelope)record.Of("PlaySample")[2][4]!).ReleaseSeconds);
        // Releasing note 50 makes exactly one StopSample call, carrying the track id, 3, the note
        // and 0f.
        Assert.Equal([id, 3, 50, 0f], record.Of("StopSample").Single());

        // A note released before its region's delay has run out never starts that region.
        audio.MidiOutput.NoteOn(id, "keys", 40, 0.9f);
        // The 300 ms sleep gives a delayed start time to fire before the count is checked.
        audio.MidiOutput.NoteOff(id, "keys", 40);
        Thread.Sleep(300);
        Assert.Equal(3, record.Of("PlaySample").Count);
    }

    [Fact]
    public void Effects_ReachTheHostWithTheSlotAndFieldEncoded()
    {
        var (host, record) = RecordingHost.Create();
        using var audio = new AudioService(host);
        var effects = new AudioEffectService(audio.Host);
        var settings = new AudioEffectSettings
        {
            Enabled = true, Slot = AudioEffectSlot.Delay, PresetName = "Echo",
            Parameters = new() { ["Macro0"] = 0.35f, ["Macro2"] = 0.8f },
        };

        // Track 12's Delay slot with the preset "Echo" and two of its macros set.
        effects.ApplyEffect(12, AudioEffectSlot.Delay, settings);
        effects.ApplyMasterEffect(AudioEffectSlot.Sidekick, new AudioEffectSettings { Enabled = true, PresetName = "Long Tail" });

        // Parameters are addressed as slot * 16 + field, with the Delay slot at 3, so its fields
        // start at 48.
        var delay = 3 * 16;
        var sent = record.Of("SetEffectParam");
        // One call each for enabled and preset, then one per Delay macro. A macro missing from
        // Parameters goes out as 0f, as Macro1 at field 3 shows.
        Assert.Equal(2 + EffectCatalog.Delay.Macros.Count, sent.Count);
        Assert.Equal([12, delay, 1f], sent[0]);
        Assert.Equal([12, delay + 1, 1f], sent[1]);   // "Echo" is preset number 1
        Assert.Equal([12, delay + 2, 0.35f], sent[2]);
        Assert.Equal([12, delay + 3, 0f], sent[3]);
        Assert.Equal([12, delay + 4, 0.8f], sent[4]);
        // The second master call, field 1 of slot 16 (16 * 16 + 1 = 257), carries "Long Tail" as
        // preset number 3.
        var master = record.Of("SetMasterEffectParam");
        Assert.Equal([16 * 16 + 1, 3f], master[1]);
    }

    [Fact]
    public void Clips_PlayWithTheirTrimAndProcessing()
    {
        var (host, record) = RecordingHost.Create();
        using var audio = new AudioService(host);
        // A 1920-tick pattern holding one 960-tick clip that skips 100 frames at its start and 50
        // frames at its end.
        var clips = new AudioClipPattern("c", 1920);
        var clip = new AudioClip("take.wav", 0) { DurationTicks = 960, TrimStartFrames = 100, TrimEndFrames = 50, Gain = 0.5f };
        var processing = clip.GetOrCreateProcessing();
        processing.PitchSemitones = 12;
        processing.HighPassHz = 80;
        processing.LowPassHz = 8000;
        processing.InvertPolarity = true;
        processing.Band2 = new ClipEqBand(1000f, 2f, -3f);
        clips.Clips.Add(clip);
        var track = new Track("Take") { Type = TrackType.AudioClip, NativeTrackId = 21 };
        track.AddPlacement(new PatternPlacement(clips, 0));

        audio.Sequencer.AddTrack(track);
        // The schedule is built for one 1920-tick section at tick 0 and then loaded. Tick 480 lies
        // inside the clip's 960 ticks, and the single PlayClip asserted below follows from it.
        audio.Sequencer.LoadClipSchedule(audio.Sequencer.BuildClipSchedule(0, [new SectionLayout("a", 0, 1920)]));
        audio.Sequencer.ProcessTick(480);

        Assert.Equal(["take.wav"], record.Loaded);
        var play = record.Of("PlayClip").Single();
        // The native track id, the clip id from LoadClip (1, the first load) and the 100-frame
        // start trim.
        Assert.Equal([21, 1, 100], play[..3]);
        var p = (ClipPlayParams)play[3]!;
        // Flags arrive as 1 or 0, and a 12-semitone shift becomes a pitch ratio of 2^(12 / 12) =
        // 2.
        Assert.Equal((0.5f, 50, 1, 0, 2f), (p.Gain, p.EndFrames, p.InvertPolarity, p.Reversed, p.PitchRatio));
        // The 80 Hz high-pass fills the first filter as type 2, and the 8000 Hz low-pass fills the
        // second filter as type 0.
        Assert.Equal((2, 80f, 0, 8000f), (p.Filter.Type, p.Filter.CutoffHz, p.Filter.Type2, p.Filter.CutoffHz2));
        Assert.Equal((1000f, 2f, -3f), (p.Eq.Band2.Freq, p.Eq.Band2.Bw, p.Eq.Band2.Gain));
        Assert.Equal(ClipDynamics.None.Ratio, p.Dynamics.Ratio);
    }

    [Fact]
    public void BringUp_FallsBackToASilentHostWhenTheEngineDoesNotStart()
    {
        // With starts: false, the double's Init returns false.
        var (host, record) = RecordingHost.Create(starts: false);
        using var audio = new AudioService(host);

        audio.MidiOutput.NoteOn(3, "vst3:abc", 60, 1f);

        Assert.False(audio.NativeHostAvailable);
        // The service holds another host in place of the double, so the note below records
        // nothing.
        Assert.NotSame(host, audio.Host);
        Assert.Equal(["Init"], record.Calls.Select(c => c.Name));
    }
}
