using Tortarix.Audio.Voice;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Xunit;

namespace Tortarix.Tests.UI.Instruments;

public class VoiceTrackTests
{
    private const int Rate = 48000;

    /// <summary>A sung take: 0.25 s of silence, 1 s at 220 Hz (A3), 1 s at 330 Hz (E4), 0.25 s of silence.</summary>
    private static string WriteTake()
    {
        // 120000 samples, 2.5 s at 48 kHz.
        var take = new float[Rate * 5 / 2];
        double phase = 0;
        // The first and last Rate / 4 = 12000 samples stay zero, which gives the 0.25 s of
        // silence.
        for (int i = Rate / 4; i < take.Length - Rate / 4; i++)
        {
            // The tone switches at sample 60000 (1.25 s). Accumulating the phase keeps the wave
            // continuous across the switch.
            phase += 2 * Math.PI * (i < Rate * 5 / 4 ? 220 : 330) / Rate;
            take[i] = 0.5f * (float)Math.Sin(phase);
        }
        var path = Path.Combine(Directory.CreateTempSubdirectory("tortarix-voice").FullName, "take.wav");
        WavAudio.Write(path, [take], Rate);
        return path;
    }

    /// <summary>The frequency measured from the rising zero crossings between two times (seconds).</summary>
    private static double Frequency(float[] audio, double from, double to)
    {
        int first = -1, last = -1, count = 0;
        for (int i = (int)(from * Rate); i < (int)(to * Rate); i++)
        {
            // Only a rising crossing counts: the previous sample is negative and this one is not.
            // `from` must be above zero so that i - 1 stays in range.
            if (audio[i - 1] >= 0 || audio[i] < 0) continue;
            if (first < 0) first = i;
            last = i;
            count++;
        }
        // Counted crossings span count - 1 periods. For example, 155 crossings 0.7 s apart give
        // 154 / 0.7 = 220 Hz.
        return (count - 1) * (double)Rate / (last - first);
    }

    [Fact]
    public Task Voice_AnImportedTakeIsTranscribedRenderedAndRetunedToTheEditedMelody() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Vocals", TrackType.Voice));
        var vocals = studio.Project.Tracks[0];
        var pattern = (VoicePattern)vocals.GetPlacementAt(studio.Composition.SectionStartTick(studio.Project.Structure.Sections[1]))!.Pattern;
        var voice = new VoiceTrackService(new VoiceEngineFactory());

        var take = WriteTake();
        voice.ImportTake(pattern, take, studio.Project.Bpm);

        Assert.True(voice.IsEngineAvailable);
        // 57 is A3 (220 Hz) and 64 is E4 (about 330 Hz).
        Assert.Equal([57, 64], pattern.Melody.EventsOrdered().Select(n => n.Note.MidiNote));
        Assert.Equal(2400, pattern.Rendered.DurationTicks);
        // 0.4 to 1.1 s lies inside the first tone, which runs from 0.25 to 1.25 s.
        Assert.InRange(Frequency(WavAudio.ReadMono(pattern.Rendered.FilePath).Samples, 0.4, 1.1), 218, 222);

        // The first note moved up to B3 in the piano roll is sung there after a re-render.
        var first = pattern.Melody.EventsOrdered().First();
        // MIDI 59 is B3, about 246.9 Hz, hence the 244 to 250 range.
        pattern.Melody.ReplaceNote(first, first with { Note = Note.FromMidi(59) });
        voice.Rerender(pattern, studio.Project.Bpm);
        var retuned = WavAudio.ReadMono(pattern.Rendered.FilePath).Samples;
        Assert.InRange(Frequency(retuned, 0.4, 1.1), 244, 250);
        // The second note was not edited and still sounds near 330 Hz.
        Assert.InRange(Frequency(retuned, 1.4, 2.1), 327, 333);
        Directory.Delete(Path.GetDirectoryName(take)!, true);
    });
}
