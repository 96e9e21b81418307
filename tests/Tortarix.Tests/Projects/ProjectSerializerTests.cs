using System.IO.Compression;
using Tortarix.Core.Effects;
using Tortarix.Genre;
using Tortarix.Genre.Model;
using Tortarix.Projects;
using Tortarix.Projects.Serialization;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Xunit;

namespace Tortarix.Tests.Projects;

public class ProjectSerializerTests
{
    /// <summary>
    /// An empty library is enough here because no track uses a genre.
    /// </summary>
    private static readonly GenreProfileLibrary Genres = new();

    private static Track AddTrack(Project project, TrackType type, ITrackPattern pattern)
    {
        var track = new Track(type.ToString()) { Type = type };
        track.AddPlacement(new PatternPlacement(pattern, 0));
        project.Tracks.Add(track);
        return track;
    }

    private static Project BuildProject()
    {
        // D Dorian with ninth chords checks that a non-major mode and extended qualities survive
        // the round trip.
        var project = new Project { Name = "Song", Bpm = 93, Key = new MusicalKey(Scale.Dorian(PitchClass.D)), ChordComplexity = ChordComplexity.Ninths };
        project.Structure.Sections.Add(new SectionRegion("Verse", SectionRole.Verse, 4));
        project.Structure.Sections.Add(new SectionRegion("Bridge", SectionRole.Transition, 2));
        project.Chords.Slots.Add(new HarmonicSlot(Chord.Minor9th(PitchClass.D), 0, 1920));
        project.Chords.Slots.Add(new HarmonicSlot(Chord.OfQuality(PitchClass.A, ChordQuality.MinorFlat9), 1920, 1920));
        project.Chords.Slots.Add(new HarmonicSlot(Chord.OfQuality(PitchClass.B, ChordQuality.HalfDiminishedFlat9), 3840, 1920));
        project.Chords.Slots.Add(new HarmonicSlot(Chord.Dominant9th(PitchClass.G), 5760, 1920));
        project.Chords.Slots.Add(new HarmonicSlot(Chord.Major9th(PitchClass.C), 7680, 1920));

        var melody = new Pattern("lead", 7680);
        melody.AddNote(new NoteEvent(Note.FromMidi(62), 0, 480, 0.75f));
        var lead = AddTrack(project, TrackType.Melodic, melody);
        lead.Placements[0].Effects.Add(new AudioEffectSettings { Slot = AudioEffectSlot.Delay, Enabled = true, PresetName = "Slap", Parameters = new() { ["mix"] = 0.3f } });
        var lane = new AutomationLane { Slot = AudioEffectSlot.Delay, ParameterName = "mix" };
        // The lane goes linearly from 0.1 at tick 0 to 0.8 at tick 960. At tick 480 the value is
        // (0.1 + 0.8) / 2 = 0.45.
        lane.AddPoint(new AutomationPoint(0, 0.1f));
        lane.AddPoint(new AutomationPoint(960, 0.8f));
        lead.Placements[0].AutomationLanes.Add(lane);

        var beat = DrumPattern.DefaultKit();
        beat.LengthTicks = 7680;
        // One step is set so the round trip has to carry an edited grid.
        beat.Steps[0, 0] = true;
        var drums = AddTrack(project, TrackType.Drums, beat);
        drums.SetConfig(new DrumTrackConfig { SwingRatio = 0.2f });

        var guitar = new GuitarSectionPattern("rhythm", 7680);
        guitar.Chords.AddChord(new ChordEvent(Chord.Minor(PitchClass.D), 0, 1920));
        AddTrack(project, TrackType.Guitar, guitar).SetConfig(new GuitarTrackConfig());

        var wind = new WindPattern("sax", 7680);
        var phrase = new WindPhrase { StartTick = 0, Dynamics = new DynamicEnvelope { Start = DynamicLevel.P, End = DynamicLevel.F, Curve = Tortarix.Sequencer.Wind.DynamicCurve.Exponential } };
        phrase.AddNote(new NoteEvent(Note.FromMidi(69), 0, 480));
        phrase.AddNote(new NoteEvent(Note.FromMidi(71), 480, 480));
        wind.Phrases.Add(phrase);
        AddTrack(project, TrackType.Wind, wind);

        var strings = new BowedStringsPattern("cello", 7680);
        var stroke = new BowStroke { StartTick = 0, Direction = BowDirection.UpBow };
        stroke.AddNote(new NoteEvent(Note.FromMidi(50), 0, 960));
        strings.Strokes.Add(stroke);
        AddTrack(project, TrackType.BowedStrings, strings);

        var clips = new AudioClipPattern("take", 7680);
        // These values are checked field by field after reopening.
        clips.Clips.Add(new AudioClip("take.wav", 960) { DurationTicks = 1920, TrimStartFrames = 44, Gain = 0.5f });
        AddTrack(project, TrackType.AudioClip, clips);

        AddTrack(project, TrackType.Voice, new VoicePattern("vox", 7680));
        return project;
    }

    private static Dictionary<string, string> Files(ProjectArchive archive) =>
        archive.FileNames.ToDictionary(name => name, name => archive.GetFile(name)!);

    /// <summary>The archive as a .ksz (a zip of its files) holds it, and read back.</summary>
    private static ProjectArchive ThroughKsz(ProjectArchive archive)
    {
        // leaveOpen keeps the stream alive after the writing zip is disposed. That zip must be
        // disposed before reading so that its entries are finished.
        using var zipped = new MemoryStream();
        using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var name in archive.FileNames)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(archive.GetFile(name));

        zipped.Position = 0;
        // The zip holds only the files, so the version is set by hand to the current one.
        var read = new ProjectArchive { Version = 2 };
        using (var zip = new ZipArchive(zipped, ZipArchiveMode.Read))
            foreach (var entry in zip.Entries)
                using (var reader = new StreamReader(entry.Open()))
                    read.SetFile(entry.FullName, reader.ReadToEnd());
        return read;
    }

    [Fact]
    public void AProjectWithEveryTrackTypeSavesAndOpensBackEqual()
    {
        var project = BuildProject();

        var saved = ProjectSerializer.Serialize(project);
        var opened = ProjectSerializer.Deserialize(ThroughKsz(saved), Genres);

        // Serializing the reopened project must reproduce every file's text exactly.
        Assert.Equal(Files(saved), Files(ProjectSerializer.Serialize(opened)));
        Assert.Equal("D Dorian", opened.Key.ToString());
        Assert.Equal(93, opened.Bpm);
        Assert.Equal(ChordComplexity.Ninths, opened.ChordComplexity);
        Assert.Equal([SectionRole.Verse, SectionRole.Transition], opened.Structure.Sections.Select(s => s.Role));
        Assert.Equal(
            [ChordQuality.Minor9, ChordQuality.MinorFlat9, ChordQuality.HalfDiminishedFlat9, ChordQuality.Dominant9, ChordQuality.Major9],
            opened.Chords.Slots.Select(s => s.Chord.Quality));
        Assert.Equal(5, opened.Chords.Slots[0].Chord.PitchClasses().Length);
        Assert.Equal(project.Tracks.Select(t => t.Type), opened.Tracks.Select(t => t.Type));
        // The tracks come back in the order they were added: lead, drums, guitar, wind, strings,
        // clip, voice. So [^2] below is the clip track and [3] is the wind track.
        var placement = opened.Tracks[0].Placements[0];
        Assert.Equal(0.3f, placement.Effects.Get(AudioEffectSlot.Delay)!.Parameters["mix"]);
        Assert.Equal(0.45f, placement.AutomationLanes.Single().ValueAt(480));
        var clip = ((AudioClipPattern)opened.Tracks[^2].Placements[0].Pattern).Clips.Single();
        Assert.Equal((960L, 1920L, 44, 0.5f), (clip.StartTick, clip.DurationTicks, clip.TrimStartFrames, clip.Gain));
        var backPhrase = ((WindPattern)opened.Tracks[3].Placements[0].Pattern).Phrases.Single();
        Assert.Equal(Tortarix.Sequencer.Wind.DynamicCurve.Exponential, backPhrase.Dynamics.Curve);
    }

    /// <summary>A version-1 project: one JSON file holding the timeline too, as old .kseq files were.</summary>
    private static string VersionOneJson()
    {
        var current = ProjectSerializer.Serialize(BuildProject());
        // The version-1 layout is rebuilt: project.json is marked version 1 and absorbs the
        // sections and chords from timeline.json.
        var meta = System.Text.Json.Nodes.JsonNode.Parse(current.GetFile("project.json")!)!.AsObject();
        var timeline = System.Text.Json.Nodes.JsonNode.Parse(current.GetFile("timeline.json")!)!.AsObject();
        meta["Version"] = 1;
        meta["Sections"] = timeline["Sections"]!.DeepClone();
        meta["Chords"] = timeline["Chords"]!.DeepClone();
        return meta.ToJsonString();
    }

    [Fact]
    public void AVersionOneProjectFileOpensThroughTheMigration()
    {
        var archive = new ProjectArchive { Version = 1 };
        archive.SetFile("project.json", VersionOneJson());

        var project = ProjectSerializer.Deserialize(archive, Genres);

        // Deserialize migrates the archive it is given: the version becomes 2 and timeline.json is
        // created.
        Assert.Equal(2, archive.Version);
        Assert.NotNull(archive.GetFile("timeline.json"));
        Assert.Equal(2, project.Structure.Sections.Count);
        Assert.Equal(5, project.Chords.Slots.Count);
        Assert.Equal("Song", project.Name);
    }

    [Fact]
    public void AVersionAboveTheCurrentOneIsRefused()
    {
        var archive = ProjectSerializer.Serialize(BuildProject());
        // One above the current version 2.
        archive.Version = 3;

        var error = Assert.Throws<InvalidOperationException>(() => ProjectSerializer.Deserialize(archive, Genres));
        Assert.Contains("newer", error.Message);
    }
}
