using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;
using Xunit;

namespace Tortarix.Tests.Sequencer;

public class MidiFileTests
{
    [Fact]
    public void ExportedProjectImportsBackWithItsNotesTempoAndKey()
    {
        var piano = new Track("Piano") { Type = TrackType.Melodic, GeneralMidiProgram = 1 };
        var melody = new Pattern("Verse", 1920);
        melody.AddNote(new NoteEvent(Note.FromMidi(64), 0, 480, 0.8f));
        melody.AddNote(new NoteEvent(Note.FromMidi(67), 480, 480, 0.6f));
        melody.AddNote(new NoteEvent(Note.FromMidi(71), 960, 960, 0.7f));
        piano.AddPlacement(new PatternPlacement(melody, 0));

        var drums = new Track("Drums") { Type = TrackType.Drums };
        var beat = DrumPattern.DefaultKit();
        beat.LengthTicks = 1920;
        // With 1920 ticks over 16 steps of 120 ticks, step 8 starts at tick 960, which is what the
        // import check below expects.
        beat.Steps[0, 0] = true;
        beat.Steps[0, 8] = true;
        drums.AddPlacement(new PatternPlacement(beat, 0));

        // A fresh GUID in the name keeps parallel runs from sharing a file, and the finally block
        // removes it even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), $"tortarix-{Guid.NewGuid():N}.mid");
        try
        {
            MidiExport.WriteToFile(path, new MidiExportOptions
            {
                Sections = [new SectionLayout("verse", 0, 1920)],
                Tracks = [piano, drums],
                Bpm = 96,
                Key = new MusicalKey(Scale.NaturalMinor(PitchClass.E)),
            });

            var result = MidiImport.ReadFromFile(path);

            // The tempo comes back as a double, so it is compared to three decimal places rather
            // than exactly.
            Assert.Equal(96, result.Bpm, 3);
            Assert.Equal(new MusicalKey(Scale.NaturalMinor(PitchClass.E)), result.Key);
            // Tracks are told apart by drum channel, not by order or name.
            var pianoBack = Assert.Single(result.Tracks, t => !t.IsDrumChannel);
            Assert.Equal([(64, 0L), (67, 480L), (71, 960L)], pianoBack.Notes.Select(n => (n.MidiNote, n.StartTick)).OrderBy(n => n.StartTick));
            var drumsBack = Assert.Single(result.Tracks, t => t.IsDrumChannel);
            // Only the distinct hit times are compared, so several notes at one tick still pass.
            Assert.Equal([0L, 960L], drumsBack.Notes.Select(n => n.StartTick).Distinct().Order());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void NotesRoundTripThroughBytesWithAFlatKey()
    {
        NoteEvent[] notes = [new(Note.FromMidi(60), 0, 240, 0.5f), new(Note.FromMidi(63), 240, 720, 1f)];

        var bytes = MidiExport.WriteNotes(notes, 140, new MusicalKey(Scale.Major(PitchClass.Ds)));
        var result = MidiImport.ReadFromBytes(bytes);

        // 140 BPM does not divide 60,000,000 microseconds evenly, so the tolerance is needed here.
        Assert.Equal(140, result.Bpm, 3);
        // D sharp major comes back spelled with flats.
        Assert.Equal("Eb Major", result.Key?.ToString());
        Assert.Equal(notes.Select(n => (n.MidiNote, n.StartTick, n.DurationTicks)),
            Assert.Single(result.Tracks).Notes.Select(n => (n.MidiNote, n.StartTick, n.DurationTicks)));

        // A header that declares one track more than the file holds still imports the one it has.
        bytes[11]++;
        // Byte 11 is the low byte of the header's big-endian track count, so the increment above
        // claims one track more than the file holds.
        Assert.Equal(notes.Length, Assert.Single(MidiImport.ReadFromBytes(bytes).Tracks).Notes.Count);
    }
}
