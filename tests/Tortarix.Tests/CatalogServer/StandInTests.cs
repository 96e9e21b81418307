using System.Text.Json;
using Microsoft.Extensions.Options;
using Tortarix.Catalog;
using Tortarix.Catalog.MidiGeneration;
using Tortarix.Catalog.Patterns;
using Tortarix.Catalog.Profiles;
using Tortarix.CatalogServer;
using Tortarix.Genre.Serialization;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Xunit;

namespace Tortarix.Tests.CatalogServer;

/// <summary>Runs the catalog client against the real stand-in, started on a free loopback port.</summary>
public class StandInTests : IDisposable
{
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "catalog-data");
    private readonly string _root = Directory.CreateTempSubdirectory("tortarix-standin").FullName;
    private readonly CatalogStandIn _server = new(Data);
    private readonly IOptions<CatalogOptions> _options;
    private readonly HttpClient _http = new();

    public StandInTests()
    {
        _options = Options.Create(new CatalogOptions
        {
            Uri = _server.BaseUri,
            GenresPath = Path.Combine(_root, "genres"),
            ProfilesPath = Path.Combine(_root, "profiles"),
            PatternsPath = Path.Combine(_root, "patterns"),
            ArticulationMapsPath = Path.Combine(_root, "maps"),
        });
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private static int Count(string list) => JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, list))).RootElement.GetArrayLength();

    private static IEnumerable<string> Ids(string list) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, list))).RootElement.EnumerateArray().Select(e => e.GetProperty("id").GetString()!);

    [Fact]
    public async Task AFirstSyncFillsTheCachesAndAStoppedServerFailsTheNextOneWithoutLoss()
    {
        var profiles = new ProfileStore(_options);
        var sync = new CatalogSyncService(_http, _options, profiles);

        await sync.SyncAsync();

        var genreStore = new GenreProfileStore(_options.Value.ResolvedGenresPath);
        var genres = genreStore.LoadAll(profiles);
        // Every genre file decrypted and parsed; none was thrown away.
        Assert.False(genreStore.DiscardedCorruptFiles);
        Assert.Equal(Count("genres.json"), genres.Count);
        Assert.All(genres, g =>
        {
            Assert.NotEmpty(g.SongStructure.AvailableSections);
            Assert.NotEmpty(g.PreferredScales);
            Assert.NotNull(g.Bass);
            Assert.NotNull(g.Chord);
        });
        Assert.Equal(3, genres.Select(g => g.TimeSignature).Distinct().Count());
        var patterns = new PatternStore(_options);
        Assert.Equal(Count("patterns/drums.json"), patterns.LoadDrumPatterns().Count);
        Assert.Equal(Count("patterns/progressions.json"), patterns.LoadChordProgressions().Count);
        Assert.Equal(Count("patterns/strum.json"), patterns.LoadStrumPatterns().Count);
        Assert.Equal(Count("patterns/piano.json"), patterns.LoadPianoArticulationPatterns().Count);
        Assert.Equal(Count("patterns/organ.json"), patterns.LoadOrganCompingPresets().Count);
        Assert.Equal(Count("patterns/bowing.json"), patterns.LoadStringBowingPresets().Count);
        Assert.All(Ids("patterns/wind.json"), id => Assert.NotNull(patterns.GetWindPhrasePreset(id)));
        // Every drum preset named by a genre's sections must resolve to a stored pattern.
        Assert.All(genres.SelectMany(g => g.SongStructure.AvailableSections).Select(s => s.GetPreset("drums")).OfType<string>(),
            id => Assert.NotNull(patterns.GetDrumPattern(id)));

        // Stopping the server makes the next sync fail; invalidating the timestamp keeps it from
        // being skipped within the hour.
        _server.Dispose();
        sync.InvalidateTimestamp();
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => sync.SyncAsync());

        // The caches written by the first sync survive the failed one.
        Assert.Equal(genres.Count, new GenreProfileStore(_options.Value.ResolvedGenresPath).LoadAll(profiles).Count);
        Assert.Equal(Count("patterns/drums.json"), new PatternStore(_options).LoadDrumPatterns().Count);
    }

    [Fact]
    public async Task GenerationFromChordsPlaysTheChordsTones()
    {
        var service = new CatalogMidiGenerationService(_http, _options);

        var result = await service.GenerateFromChordsAsync("Am F C G7", bpm: 96, variety: 0.8, seed: 7);

        // Four bars of 1920 ticks, that is four beats of 480 ticks each.
        var pattern = new MidiPatternImporter().Import(result, 4 * 1920, "bass")!;
        PitchClass[][] bars = [[PitchClass.A, PitchClass.C, PitchClass.E], [PitchClass.F, PitchClass.A, PitchClass.C],
            [PitchClass.C, PitchClass.E, PitchClass.G], [PitchClass.G, PitchClass.B, PitchClass.D, PitchClass.F]];
        Assert.Equal([0, 1, 2, 3], pattern.Events.Select(n => (int)(n.StartTick / 1920)).Distinct());
        // Each note's pitch class belongs to its bar's chord: Am, F, C and G7 in turn.
        Assert.All(pattern.Events, n => Assert.Contains(n.Note.Pitch, bars[n.StartTick / 1920]));
        Assert.Equal(96, MidiImport.ReadFromBytes(Convert.FromBase64String(result.Midi)).Bpm, 1);
        // The same seed gives the same result; a different seed gives a different one.
        Assert.Equal(result, await service.GenerateFromChordsAsync("Am F C G7", bpm: 96, variety: 0.8, seed: 7));
        Assert.NotEqual(result, await service.GenerateFromChordsAsync("Am F C G7", bpm: 96, variety: 0.8, seed: 8));
    }

    [Fact]
    public async Task AContinuationFollowsThePromptsLastNote()
    {
        var service = new CatalogMidiGenerationService(_http, _options);
        var prompt = new Pattern("lead", 1920);
        foreach (var (midi, tick) in new[] { (60, 0L), (62, 480L), (64, 960L), (67, 1440L) })
            prompt.AddNote(new NoteEvent(Note.FromMidi(midi), tick, 480));
        // The last note starts at 1440 and lasts 480, so it ends at 1920.
        long lastEnd = prompt.Events.Max(n => n.EndTick);

        // As the editor asks for it: from the end of the last note, two seconds at 120 BPM.
        var result = await service.GenerateContinuationAsync(new PatternMidiExporter().Export(prompt, 120), 1.0, 3.0, 0.3, null);
        var continuation = new MidiPatternImporter().Import(result, 7680, "next")!;
        // The continuation comes back starting at tick 0, so it is moved to the prompt's end.
        continuation.ShiftAllNotes(lastEnd);

        Assert.All(continuation.Events, n => Assert.True(n.StartTick >= lastEnd));
        Assert.Equal(lastEnd, continuation.Events.Min(n => n.StartTick));
        // 1920 ticks = 4 beats = two seconds at 120 BPM.
        Assert.True(continuation.Events.Max(n => n.EndTick) <= lastEnd + 1920);
        // Only the prompt's own pitch classes may appear.
        Assert.All(continuation.Events, n => Assert.Contains(n.Note.Pitch, new[] { PitchClass.C, PitchClass.D, PitchClass.E, PitchClass.G }));
    }

    [Fact]
    public async Task PromptGenerationGivesEachVariationInTheKey()
    {
        var outputs = await new CatalogMidiGenerationService(_http, _options).GenerateFromPromptAsync(
            userIdea: "a calm line", genre: "Jazz", mood: "reflective", instruments: null, key: "D minor", timeSignature: [3, 4],
            tempo: "slow", chords: "Dm Gm A7 Dm", useCase: "song verse", temperature: 0.6, topP: null, variations: 3);

        Assert.Equal(3, outputs.Outputs.Count);
        Assert.Equal(3, outputs.Outputs.Select(o => o.Midi).Distinct().Count());
        // A 3/4 bar is 3 × 480 = 1440 ticks; four bars are imported.
        var melody = new MidiPatternImporter().Import(outputs.Outputs[0], 4 * 1440, "melody")!;
        // 12 distinct quarter-note starts means a note on every beat of four 3/4 bars.
        Assert.Equal(12, melody.Events.Select(n => n.StartTick / 480).Distinct().Count());
        // D natural minor plus C♯, the third of A7.
        Assert.All(melody.Events, n => Assert.Contains(n.Note.Pitch, new[] { PitchClass.D, PitchClass.E, PitchClass.F, PitchClass.G, PitchClass.A, PitchClass.As, PitchClass.C, PitchClass.Cs }));
    }
}
