using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.Sequencer.Wind;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Xunit;

namespace Tortarix.Tests.Sequencer;

public class PlaybackTests
{
    /// <summary>
    /// Records note-ons and controller messages per track. ThrowOn makes NoteOn throw for one MIDI
    /// note, and the default of -1 matches no note these tests play.
    /// </summary>
    private sealed class RecordingOutput : IMidiOutput
    {
        public List<(int Track, int Note, float Velocity)> NotesOn { get; } = [];
        public List<(int Track, byte Controller)> Controllers { get; } = [];
        public int ThrowOn { get; init; } = -1;

        public void NoteOff(int trackId, string instrumentId, int midiNote) { }

        public void NoteOn(int trackId, string instrumentId, int midiNote, float velocity,
            Articulation articulation = Articulation.Sustain, long durationTicks = 0)
        {
            if (midiNote == ThrowOn) throw new InvalidOperationException("engine refused the note");
            NotesOn.Add((trackId, midiNote, velocity));
        }

        public void PitchBend(int trackId, string instrumentId, short value) { }

        public void SendCC(int trackId, string instrumentId, byte controller, byte value) => Controllers.Add((trackId, controller));
    }

    private sealed class RecordingClipOutput : IAudioClipOutput
    {
        public List<(int Track, int Clip, ClipPlayback Playback)> Started { get; } = [];
        public List<(int Track, int Clip)> Stopped { get; } = [];

        /// <summary>
        /// Only .wav paths load, always as clip 7. Any other path returns -1, so the .aiff clip
        /// below never loads.
        /// </summary>
        public int LoadClip(string path) => path.EndsWith(".wav") ? 7 : -1;
        public void StartClip(int trackId, int clipId, in ClipPlayback playback) => Started.Add((trackId, clipId, playback));
        public void StopAllClips() { }
        public void StopClip(int trackId, int clipId, float fadeMs, FadeCurve curve) => Stopped.Add((trackId, clipId));
    }

    private static Track TrackOf(TrackType type, int nativeId, ITrackPattern pattern)
    {
        var track = new Track(type.ToString()) { Type = type, NativeTrackId = nativeId, InstrumentId = $"inst-{nativeId}" };
        track.AddPlacement(new PatternPlacement(pattern, 0));
        return track;
    }

    /// <summary>
    /// Processing up to long.MaxValue makes every scheduled event due at once. The second call must
    /// fire nothing again, or the exact note lists below would hold duplicates.
    /// </summary>
    private static RecordingOutput Play(params Track[] tracks)
    {
        var output = new RecordingOutput();
        using var sequencer = new PlaybackSequencer(output);
        foreach (var track in tracks) sequencer.AddTrack(track);
        // One 1920-tick section from tick 0 covers every pattern used here.
        sequencer.LoadSchedule(sequencer.BuildSchedule(0, [new SectionLayout("a", 0, 1920)]));
        sequencer.ProcessTick(long.MaxValue);
        sequencer.ProcessTick(long.MaxValue);
        return output;
    }

    [Fact]
    public void EveryMidiTrackTypePlaysItsPatternToItsTrack()
    {
        var melody = new Pattern("m", 1920);
        melody.AddNote(new NoteEvent(Note.FromMidi(60), 0, 480));
        melody.AddNote(new NoteEvent(Note.FromMidi(62), 480, 480));

        var beat = DrumPattern.DefaultKit();
        beat.LengthTicks = 1920;
        beat.Steps[0, 0] = true;
        beat.Steps[1, 4] = true;

        var guitar = new GuitarSectionPattern("g", 1920);
        guitar.Chords.AddChord(new ChordEvent(Chord.Minor(PitchClass.A), 0, 1920));

        var wind = new WindPattern("w", 1920);
        var phrase = new WindPhrase { StartTick = 0 };
        phrase.AddNote(new NoteEvent(Note.FromMidi(70), 0, 480));
        phrase.AddNote(new NoteEvent(Note.FromMidi(72), 480, 480));
        wind.Phrases.Add(phrase);

        var strings = new BowedStringsPattern("s", 1920);
        var stroke = new BowStroke { StartTick = 0 };
        stroke.AddNote(new NoteEvent(Note.FromMidi(55), 0, 960));
        strings.Strokes.Add(stroke);

        var output = Play(
            TrackOf(TrackType.Melodic, 1, melody),
            TrackOf(TrackType.Drums, 2, beat),
            TrackOf(TrackType.Guitar, 3, guitar),
            TrackOf(TrackType.Wind, 4, wind),
            TrackOf(TrackType.BowedStrings, 5, strings));

        Assert.Equal([60, 62], output.NotesOn.Where(n => n.Track == 1).Select(n => n.Note));
        // Voice 0 hits at step 0 and voice 1 at step 4, so the notes arrive in that order.
        Assert.Equal([beat.Voices[0].MidiNote, beat.Voices[1].MidiNote], output.NotesOn.Where(n => n.Track == 2).Select(n => n.Note));
        // Every guitar note must be a tone of the open A minor shape.
        Assert.Subset(new HashSet<int> { 45, 52, 57, 60, 64 }, output.NotesOn.Where(n => n.Track == 3).Select(n => n.Note).ToHashSet());
        // An empty set is a subset of anything, so this check makes sure the guitar played at all.
        Assert.Contains(output.NotesOn, n => n.Track == 3);
        Assert.Equal([70, 72], output.NotesOn.Where(n => n.Track == 4).Select(n => n.Note));
        Assert.Equal([55], output.NotesOn.Where(n => n.Track == 5).Select(n => n.Note));
    }

    [Fact]
    public void MutedTracksAreSilentAndSoloWins()
    {
        var pattern = new Pattern("m", 1920);
        pattern.AddNote(new NoteEvent(Note.FromMidi(60), 0, 480));
        var muted = TrackOf(TrackType.Melodic, 1, pattern);
        muted.Muted = true;
        // Each track gets its own clone, so no pattern is shared between tracks.
        var plain = TrackOf(TrackType.Melodic, 2, pattern.Clone());
        // The soloed track is Generated, not Melodic, so solo is not limited to one track type.
        var solo = TrackOf(TrackType.Generated, 3, pattern.Clone());
        solo.Solo = true;

        var output = Play(muted, plain, solo);

        // The muted track is silent, and the plain track is silenced by the other track's solo.
        Assert.Equal([3], output.NotesOn.Select(n => n.Track).Distinct());
    }

    [Fact]
    public void ANoteWhoseOutputThrows_IsNotFiredAgain_AndTheNextNotePlays()
    {
        var pattern = new Pattern("m", 1920);
        pattern.AddNote(new NoteEvent(Note.FromMidi(60), 0, 480));
        pattern.AddNote(new NoteEvent(Note.FromMidi(62), 480, 480));
        var output = new RecordingOutput { ThrowOn = 60 };
        using var sequencer = new PlaybackSequencer(output);
        sequencer.AddTrack(TrackOf(TrackType.Melodic, 1, pattern));
        sequencer.LoadSchedule(sequencer.BuildSchedule(0, [new SectionLayout("a", 0, 1920)]));

        // The first pass lets the output's exception through. The second pass must not retry note
        // 60 and goes on to note 62.
        Assert.Throws<InvalidOperationException>(() => sequencer.ProcessTick(long.MaxValue));
        sequencer.ProcessTick(long.MaxValue);

        Assert.Equal([62], output.NotesOn.Select(n => n.Note));
    }

    [Fact]
    public void Swing_KeepsANoteOnBeforeItsOwnShorterNoteOff()
    {
        var layer = new EffectLayer();
        layer.Add(0, new SwingEffect { TickOffset = 80 });

        // Shifting the note-on at 240 by 80 would put it at 320, after its own note-off at 270.
        // The note-on must still come first.
        var swung = new SwingPlugin().Apply([new MidiEvent.NoteOn(240, 60, 0.8f), new MidiEvent.NoteOff(270, 60)], layer);

        Assert.True(swung.OfType<MidiEvent.NoteOn>().Single().Tick < swung.OfType<MidiEvent.NoteOff>().Single().Tick);
    }

    [Fact]
    public void AudioClipTracksStartAndStopTheirClipsWithTrimAndGain()
    {
        var clips = new AudioClipPattern("c", 3840);
        var clip = new AudioClip("take.wav", 480) { DurationTicks = 960, TrimStartFrames = 100, Gain = 0.5f };
        clip.GetOrCreateProcessing().Reversed = true;
        clips.Clips.Add(clip);
        clips.Clips.Add(new AudioClip("missing.aiff", 0) { DurationTicks = 480 });
        var track = TrackOf(TrackType.AudioClip, 9, clips);

        var clipOutput = new RecordingClipOutput();
        using var sequencer = new PlaybackSequencer(new RecordingOutput()) { ClipOutput = clipOutput };
        sequencer.AddTrack(track);
        var schedule = sequencer.BuildClipSchedule(0, [new SectionLayout("a", 0, 3840)]);
        sequencer.LoadClipSchedule(schedule);
        sequencer.ProcessTick(long.MaxValue);

        // The clip starts at 480 and stops at 1440 = 480 + 960. The unloaded .aiff clip adds no
        // entries.
        Assert.Equal([480L, 1440L], schedule.Select(e => e.Tick));
        var started = Assert.Single(clipOutput.Started);
        Assert.Equal((9, 7), (started.Track, started.Clip));
        Assert.Equal(100, started.Playback.OffsetFrames);
        Assert.Equal(0, started.Playback.EndFrames);
        Assert.Equal(0.5f, started.Playback.Gain);
        Assert.True(started.Playback.Reversed);
        // A single pass to long.MaxValue both starts and stops the clip.
        Assert.Equal([(9, 7)], clipOutput.Stopped);
    }
}
