using System.Runtime.InteropServices;
using Tortarix.Audio.Midi;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Playback.Engine;
using Xunit;

namespace Tortarix.Tests.UI.Playback;

/// <summary>
/// Export, recording and chord preview on the native host stand-in, which sounds a sine per note.
/// The bodies hold the UI thread throughout, so no other UI test's studio shuts the shared host down
/// in the middle of a render.
/// </summary>
[Collection("Native host")]
public class PlaybackEngineTests
{
    private static Track WithSynth(TestStudio studio, int index)
    {
        var track = studio.Project.Tracks[index];
        studio.Audio.InstrumentLoader.Load(track, new InstrumentInfo("builtin:tr909", "909", InstrumentFormatType.Synth, "",
            GeneralMidiFamily.Drums, "", "", "", Tier.Free, "", "", false, []));
        return track;
    }

    private static TestStudio StudioWithANote()
    {
        var studio = new TestStudio(("Keys", TrackType.Melodic));
        // A4 from tick 480 for 960 ticks.
        var keys = WithSynth(studio, 0);
        ((Pattern)keys.Placements[0].Pattern).AddNote(new NoteEvent(new Note(PitchClass.A, 4), 480, 960));
        return studio;
    }

    internal static string Export(TestStudio studio, AudioExportFormat format, bool exportAll)
    {
        var path = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.{format.ToString().ToLowerInvariant()}");
        // Blocks on the export. The class holds the UI thread so the shared host stays up.
        new OfflineRenderService(studio.Audio, studio.Projects, studio.Transport)
            .ExportAsync(path, format, exportAll, null, CancellationToken.None).GetAwaiter().GetResult();
        return path;
    }

    internal static int WavPeak(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Assumes the canonical 44-byte header: bits per sample sits at byte 34 and the samples
        // start at byte 44.
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal(16, BitConverter.ToInt16(bytes, 34));
        int peak = 0;
        // The int cast before Math.Abs keeps -32768 from overflowing.
        for (int i = 44; i + 1 < bytes.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(bytes, i)));
        return peak;
    }

    [DllImport("libmp3lame.so.0")] private static extern nint hip_decode_init();
    [DllImport("libmp3lame.so.0")] private static extern int hip_decode(nint hip, byte[] mp3, nuint length, short[] left, short[] right);
    [DllImport("libmp3lame.so.0")] private static extern int hip_decode_exit(nint hip);

    [Fact]
    public Task Export_WritesASoundingWavAndAnMp3ThatDecodes() => UiSession.Run(() =>
    {
        using var studio = StudioWithANote();
        var wav = Export(studio, AudioExportFormat.Wav, exportAll: false);
        var mp3 = Export(studio, AudioExportFormat.Mp3, exportAll: false);
        try
        {
            // 32767 is the 16-bit maximum, and 3000 shows the note sounds.
            Assert.InRange(WavPeak(wav), 3000, 32767);
            // The song is 12 bars at 120 BPM: 24 s, plus the tail.
            Assert.True(new FileInfo(wav).Length > 24 * 44100 * 4);

            var hip = hip_decode_init();
            var data = File.ReadAllBytes(mp3);
            // An MP3 frame holds 1152 samples per channel, so each buffer takes 64 frames per
            // call.
            var (left, right) = (new short[1152 * 64], new short[1152 * 64]);
            long samples = 0;
            int peak = 0;
            for (int at = 0; at < data.Length; at += 4096)
            {
                // Feeds 4096-byte chunks. The result is the number of samples per channel decoded
                // so far, and is negative on error.
                int n = hip_decode(hip, data[at..Math.Min(data.Length, at + 4096)], (nuint)Math.Min(4096, data.Length - at), left, right);
                Assert.True(n >= 0);
                samples += n;
                // Only the left channel is checked.
                for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs((int)left[i]));
            }
            hip_decode_exit(hip);
            // 24 s of song plus room for the tail, up to 30 s.
            Assert.InRange(samples, 24 * 44100, 30 * 44100);
            Assert.True(peak > 3000);
        }
        finally { File.Delete(wav); File.Delete(mp3); }
    });

    [Fact]
    public Task Export_LeavesAMutedTrackOutUnlessAllTracksAreExported() => UiSession.Run(() =>
    {
        using var studio = StudioWithANote();
        studio.Project.Tracks[0].Muted = true;
        var audible = Export(studio, AudioExportFormat.Wav, exportAll: false);
        var all = Export(studio, AudioExportFormat.Wav, exportAll: true);
        try
        {
            // The muted track is left out, so the file is pure silence.
            Assert.Equal(0, WavPeak(audible));
            Assert.True(WavPeak(all) > 3000);
        }
        finally { File.Delete(audible); File.Delete(all); }
    });

    [Fact]
    public Task Recording_WritesPlayedNotesIntoTheSelectedPattern() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic));
        // With 120-tick quantizing, the press at 470 snaps to 480 and the release at 950 snaps to
        // 960, giving a duration of 480.
        var recording = new RecordingService(studio.Composition, studio.Transport, new MidiInputService(studio.Audio.Host),
            studio.Audio.MidiOutput, studio.Bus) { CountIn = false, QuantizeTicks = 120 };
        var modes = new List<RecordingMode>();
        studio.Bus.Subscribe<RecordingModeChangedMessage>(m => modes.Add(m.Mode));
        var verse = studio.Project.Structure.Sections[1];
        studio.Composition.OpenEditor(verse, studio.Project.Tracks[0]);
        var pattern = (Pattern)studio.Composition.CurrentData!;
        // Replace mode must clear this earlier note, so only the recorded note remains.
        pattern.AddNote(new NoteEvent(new Note(PitchClass.D, 3), 100, 200));

        // Without a count-in, recording starts synchronously.
        Assert.True(recording.StartRecordingAsync(RecordingMode.Replace).IsCompleted);
        Assert.True(studio.Transport.IsPlaying);
        studio.Bus.Publish(new LiveInputNoteMessage(60, 0.9f, true, 470));
        studio.Bus.Publish(new LiveInputNoteMessage(60, 0f, false, 950));
        recording.StopRecording();

        var note = Assert.Single(pattern.Events);
        Assert.Equal((60, 480L, 480L, 0.9f), (note.MidiNote, note.StartTick, note.DurationTicks, note.Velocity));
        Assert.Equal([RecordingMode.Replace, RecordingMode.Idle], modes);
        Assert.False(studio.Transport.IsPlaying);
    });

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    [Fact]
    public Task Recording_TakesTheKeysPlayedOnTheHostsMidiInput() => UiSession.Run(async () =>
    {
        // The host stand-in reads MIDI input from the FIFO TORTARIX_MIDI_INPUT names, as from a port.
        var fifo = Path.Combine(Path.GetTempPath(), $"tortarix-midi-{Guid.NewGuid():N}");
        // Creates the named pipe the host reads.
        System.Diagnostics.Process.Start("mkfifo", fifo).WaitForExit();
        // .NET keeps its own copy of the environment on Unix; the native host reads the C one.
        setenv("TORTARIX_MIDI_INPUT", fifo, 1);
        try
        {
            using var studio = new TestStudio(("Keys", TrackType.Melodic));
            var input = new MidiInputService(studio.Audio.Host);
            var recording = new RecordingService(studio.Composition, studio.Transport, input,
                studio.Audio.MidiOutput, studio.Bus) { CountIn = false };
            studio.Composition.OpenEditor(studio.Project.Structure.Sections[1], studio.Project.Tracks[0]);
            var pattern = (Pattern)studio.Composition.CurrentData!;

            Assert.Equal([fifo], input.GetAvailableDevices());
            await recording.StartRecordingAsync();
            Assert.True(input.IsOpen);
            // Opening a FIFO for writing waits until the host has it open for reading.
            await using (var keys = new FileStream(fifo, FileMode.Open, FileAccess.Write))
            {
                keys.Write([0x90, 64, 100]);     // E4 down
                keys.Flush();
                // Holds the key for 300 ms, then gives the host 200 ms to read the release before
                // the pipe closes.
                await Task.Delay(300);
                keys.Write([64, 0]);             // running status: note-on at velocity 0 lets it go
                keys.Flush();
                await Task.Delay(200);
            }
            recording.StopRecording();

            var note = Assert.Single(pattern.Events);
            Assert.Equal(64, note.MidiNote);
            Assert.Equal(100 / 127f, note.Velocity, 3);
            Assert.InRange(note.DurationTicks, 120, 600); // about 300 ms at 120 bpm
            input.Close();
        }
        finally
        {
            // Cleared in finally so the variable never reaches later tests.
            unsetenv("TORTARIX_MIDI_INPUT");
            File.Delete(fifo);
        }
    });

    [Fact]
    public Task ChordPreview_SoundsTheChordTonesUntilStopped() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic));
        WithSynth(studio, 0);
        var preview = new ChordPreviewService(studio.Audio, studio.Composition, studio.Bus);
        // 4800 samples is 0.1 s at 48 kHz, which sets the 10 Hz resolution.
        var (left, right) = (new float[4800], new float[4800]);
        void Render()
        {
            // Pinned while the native host writes into them, then freed after each block.
            var (pl, pr) = (GCHandle.Alloc(left, GCHandleType.Pinned), GCHandle.Alloc(right, GCHandleType.Pinned));
            studio.Audio.Host.RenderBlock(pl.AddrOfPinnedObject(), pr.AddrOfPinnedObject(), left.Length);
            pl.Free(); pr.Free();
        }
        // The level of one frequency in the rendered block (10 Hz resolution at 48 kHz).
        double Level(double hz) => Math.Abs(left.Select((x, i) => new System.Numerics.Complex(x, 0) *
            System.Numerics.Complex.FromPolarCoordinates(1, -2 * Math.PI * hz * i / 48000)).Aggregate((a, b) => a + b).Magnitude);

        studio.Bus.Publish(new PreviewChordMessage(Chord.Major(PitchClass.A), 4));
        studio.Audio.Host.BeginOfflineRender(48000, left.Length);
        Render();
        // A4, C#5 and E5 sound; B4 does not.
        double quiet = Level(493.88);
        // B4 is not a chord tone, so its level sets the floor the chord tones must exceed 20 times
        // over.
        Assert.All(new[] { 440.0, 554.37, 659.26 }, hz => Assert.True(Level(hz) > 20 * quiet));

        // Stopping must also silence a running progression, not only the single chord.
        preview.PreviewProgression([new HarmonicSlot(Chord.Minor(PitchClass.D), 0, 1920)], 4);
        Assert.True(preview.IsPreviewPlaying);
        preview.StopPreview();
        Render(); // the release tails
        Render();
        studio.Audio.Host.EndOfflineRender();
        Assert.False(preview.IsPreviewPlaying);
        // After two more blocks, both channels are exactly silent.
        Assert.Equal(0f, left.Concat(right).Max(Math.Abs));
    });
}
