using Tortarix.Core;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

namespace Tortarix.Audio.Voice;

/// <summary>
/// Keeps a voice pattern's take, its transcribed melody and its rendered audio in step through
/// the voice engine: a take is transcribed into the melody and rendered; a re-render tunes the take
/// to the melody as it now stands. Synchronous: callers run it off the UI thread.
/// </summary>
public sealed class VoiceTrackService(IVoiceEngineFactory engines)
{
    /// <summary>Recordings and renders are written here, one file each (a folder chosen for them).</summary>
    private static string AudioFolder => Path.Combine(AppPaths.LocalAppData, "voice");

    public bool IsEngineAvailable => engines.IsEngineAvailable;

    /// <summary>Takes the WAV at <paramref name="path"/> as the pattern's take.</summary>
    public void ImportTake(VoicePattern pattern, string path, double bpm)
    {
        var (samples, rate) = WavAudio.ReadMono(path);
        SetTake(pattern, path, samples, rate, bpm);
    }

    /// <summary>Saves the recording as a WAV and takes it as the pattern's take.</summary>
    public void ImportRecording(VoicePattern pattern, CapturedTake take, double bpm)
    {
        var path = NewFile("take");
        WavAudio.Write(path, [take.Samples], take.SampleRate);
        SetTake(pattern, path, take.Samples, take.SampleRate, bpm);
    }

    /// <summary>Renders the take tuned to the pattern's melody, parameters and voice stack.</summary>
    public void Rerender(VoicePattern pattern, double bpm)
    {
        if (pattern.Take is not { } take) return;
        var (samples, rate) = WavAudio.ReadMono(take.FilePath);
        using var engine = Prepare(pattern, samples, rate, bpm);
        engine.SetNotes([.. pattern.Melody.Events.Select((e, i) => new VoiceNote(e.Note.MidiNote, e.StartTick, e.DurationTicks,
            pattern.Melody.Properties.Get(i, NoteProperties.Correction, 1f)))]);
        Render(engine, pattern, bpm);
    }

    /// <summary>The take replaces the melody with its transcription, then is rendered.</summary>
    private void SetTake(VoicePattern pattern, string path, float[] samples, double rate, double bpm)
    {
        pattern.Take = new VoiceTake(path) { SampleRate = rate, FrameCount = samples.Length, Bpm = bpm };
        using var engine = Prepare(pattern, samples, rate, bpm);
        pattern.Melody.Clear();
        pattern.Melody.Properties.Clear();
        foreach (var note in engine.Analyze())
            pattern.Melody.AddNote(new NoteEvent(Note.FromMidi(note.MidiNote), note.StartTick, note.DurationTicks, 0.8f, null));
        Render(engine, pattern, bpm);
    }

    private IVoiceEngine Prepare(VoicePattern pattern, float[] samples, double rate, double bpm)
    {
        var engine = engines.Create();
        engine.SetTempo(bpm);
        engine.SetTake(samples, rate);
        engine.SetParams(pattern.Params);
        engine.SetVoices(pattern.Voices);
        return engine;
    }

    /// <summary>A cancelled render leaves the previous one in place.</summary>
    private static void Render(IVoiceEngine engine, VoicePattern pattern, double bpm)
    {
        if (engine.Render() is not { Channels.Count: > 0 } render) return;
        var path = NewFile("render");
        WavAudio.Write(path, render.Channels, render.SampleRate);
        var seconds = render.Channels[0].Length / render.SampleRate;
        pattern.Rendered = new AudioClip(path, 0)
        {
            DurationTicks = (long)Math.Round(seconds * bpm / 60.0 * Sequencer.SequencerClock.QuarterNote),
        };
    }

    private static string NewFile(string kind) => Path.Combine(AudioFolder, $"{kind}-{Guid.NewGuid():N}.wav");
}
