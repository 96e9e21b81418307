using Tortarix.Audio.Voice;
using Tortarix.Sequencer.Model;
using Xunit;

namespace Tortarix.Tests.Audio;

/// <summary>The voice engine that the app's factory hands out, on the Vokiwi stand-in beside the tests.</summary>
public class VokiwiStandInTests
{
    private const int Rate = 48000;
    private const double Bpm = 120; // a beat is half a second, 480 ticks

    /// <summary>A sung take: 0.25 s of silence, 1 s at 220 Hz (A3, MIDI 57), 1 s at 330 Hz (E4, MIDI 64), 0.25 s of silence.</summary>
    private static float[] Take()
    {
        var take = new float[Rate * 5 / 2];
        double phase = 0;
        for (int i = Rate / 4; i < take.Length - Rate / 4; i++)
        {
            phase += 2 * Math.PI * (i < Rate * 5 / 4 ? 220 : 330) / Rate;
            take[i] = 0.5f * (float)Math.Sin(phase);
        }
        return take;
    }

    private static IVoiceEngine AnalysedEngine(out IReadOnlyList<VoiceNote> notes)
    {
        var factory = new VoiceEngineFactory();
        Assert.True(factory.IsEngineAvailable);
        var engine = factory.Create();
        Assert.IsType<NativeVoiceEngine>(engine);
        engine.SetTempo(Bpm);
        engine.SetTake(Take(), Rate);
        notes = engine.Analyze();
        return engine;
    }

    private static float[] Render(IVoiceEngine engine)
    {
        VoiceRender render = engine.Render()!;
        Assert.Equal(Rate, render.SampleRate);
        return Assert.Single(render.Channels);
    }

    /// <summary>The frequency measured from the rising zero crossings between two times (seconds).</summary>
    private static double Frequency(float[] audio, double from, double to)
    {
        int first = -1, last = -1, count = 0;
        for (int i = (int)(from * Rate); i < (int)(to * Rate); i++)
        {
            if (audio[i - 1] >= 0 || audio[i] < 0) continue;
            if (first < 0) first = i;
            last = i;
            count++;
        }
        return (count - 1) * (double)Rate / (last - first);
    }

    [Fact]
    public void AVoiceTakeIsAnalysedIntoNotesCorrectedAndRendered()
    {
        using var engine = AnalysedEngine(out var notes);

        Assert.Equal([57, 64], notes.Select(n => n.MidiNote).ToArray());
        Assert.InRange(notes[0].StartTick, 200, 280);
        Assert.InRange(notes[0].DurationTicks, 860, 1000);
        Assert.InRange(notes[1].StartTick, 1160, 1240);
        Assert.InRange(notes[1].DurationTicks, 860, 1000);
        Assert.Equal(1u, engine.NoteGeneration);

        float[] sung = Render(engine);
        Assert.Equal(Take().Length, sung.Length);
        Assert.InRange(sung.Max(Math.Abs), 0.4f, 0.6f);
        Assert.InRange(Frequency(sung, 0.4, 1.1), 218, 222);
        Assert.InRange(Frequency(sung, 1.4, 2.1), 327, 333);

        // The first note moved up to B3 (246.9 Hz) renders there; the second stays at E4.
        engine.SetNotes([notes[0] with { MidiNote = 59 }, notes[1]]);
        float[] moved = Render(engine);
        Assert.InRange(Frequency(moved, 0.4, 1.1), 244, 250);
        Assert.InRange(Frequency(moved, 1.4, 2.1), 327, 333);

        // Half the correction goes half way (a semitone, 233 Hz); none leaves the note as sung.
        engine.SetNoteCorrection(0, 0.5f);
        Assert.InRange(Frequency(Render(engine), 0.4, 1.1), 230, 236);
        engine.SetNoteCorrection(0, 0f);
        Assert.InRange(Frequency(Render(engine), 0.4, 1.1), 218, 222);
    }

    [Fact]
    public void AVoiceOfTheStackSoundsAtItsIntervalAndLevel()
    {
        using var engine = AnalysedEngine(out _);
        float[] lead = Render(engine);

        // One formant point comes first in the shared curve buffer, so the level curve starts after it.
        engine.SetVoices([new VoiceLayer
        {
            IntervalSemitones = 12,
            Formant = [new VoiceFormantPoint(0, 3)],
            Level = [new VoiceGainPoint(0, 0.5)],
        }]);
        float[] voice = Render(engine).Zip(lead, (all, alone) => all - alone).ToArray();

        Assert.InRange(Frequency(voice, 0.4, 1.1), 436, 444);
        Assert.InRange(voice.Max(Math.Abs), 0.2f, 0.3f);
    }
}
