using System.Text.Json;
using Tortarix.Core;
using Tortarix.Core.Security;
using Tortarix.Genre;
using Tortarix.Genre.Model;
using Tortarix.Genre.Serialization;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Xunit;

namespace Tortarix.Tests.Genre;

public class GenreProfileStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("tortarix-genres").FullName;

    /// <summary>The catalog's profile rows by id, as ProfileStore resolves them.</summary>
    private sealed class RowResolver : IProfileJsonResolver
    {
        private readonly Dictionary<string, string> _rows = JsonDocument.Parse(File.ReadAllText(DataPath("profiles.json")))
            .RootElement.EnumerateArray().ToDictionary(r => r.GetProperty("id").GetString()!, r => r.GetRawText());

        /// <summary>
        /// An id that is missing from the catalog yields null despite the `!`. The jazz file relies
        /// on this.
        /// </summary>
        public string Resolve(string profileId) => _rows.GetValueOrDefault(profileId)!;
    }

    private static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "Data", "Genres", name);

    private async Task<GenreProfileStore> StoreWith(params string[] genreFiles)
    {
        foreach (var name in genreFiles)
            await CacheProtection.WriteEncryptedAsync(Path.Combine(_folder, name), File.ReadAllText(DataPath(name)));
        return new GenreProfileStore(_folder);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task GenreFilesLoadIntoTheLibraryWithTheirProfiles()
    {
        var store = await StoreWith("rock.json", "jazz.json");
        var library = new GenreProfileLibrary();

        library.Load(store.LoadAll(new RowResolver()));

        Assert.False(store.DiscardedCorruptFiles);
        // The profiles come back ordered by name, not in the order the files were written.
        Assert.Equal(["Jazz", "Rock"], library.All.Select(p => p.Name));
        // The name lookup ignores case: "rock" finds "Rock".
        var rock = library.FindByName("rock")!;
        Assert.Equal(MainGenre.Rock, rock.MainGenre);
        Assert.Equal((100, 150), rock.TempoRange);
        Assert.Equal(0.9f, rock.BaseVelocity);
        Assert.Equal([SectionRole.Intro, SectionRole.Verse, SectionRole.Chorus, SectionRole.Verse, SectionRole.Chorus, SectionRole.Outro], rock.SongStructure.DefaultArrangement.ToArray());
        var verse = Assert.Single(rock.SongStructure.AvailableSections, s => s.Role == SectionRole.Verse);
        Assert.Equal("rock-verse-beat", verse.GetPreset(PatternPresetKeys.Drums));
        Assert.Null(verse.GetPreset(PatternPresetKeys.Bass));
        // The chorus resolves to 2 and the verse to 4, so the harmonic rhythm can differ per
        // section.
        Assert.Equal(2f, rock.ResolveHarmonicRhythm(rock.SongStructure.AvailableSections.Single(s => s.Role == SectionRole.Chorus)));
        Assert.Equal(4f, rock.ResolveHarmonicRhythm(verse));

        Assert.Equal("straight", rock.ResolveGroove()!.Name);
        Assert.Equal(16, rock.GrooveTemplates[0].Steps.Length);
        Assert.Equal([0f, 0.4f, 0.5f, 0.1f, 0f], rock.NoteLengthBias!.ToRhythmWeights().ToArray());
        Assert.Equal((4, 5), rock.PreferredOctaveRange);
        Assert.Equal(5, rock.MaxLeapSemitones);
        Assert.Equal(0.8f, rock.Bass!.RootLockStrength);
        Assert.Equal(3, rock.Chord!.VoicingFloorOctave);
        Assert.Equal([ChordQuality.Major, ChordQuality.Minor, ChordQuality.Sus4], rock.PreferredChordQualities.ToArray());
        Assert.Equal([Scale.MinorPentatonic(PitchClass.E), Scale.Major(PitchClass.E)], rock.PreferredScales.Select(f => f(PitchClass.E)));
        Assert.Equal([4, 5], rock.GetChordTransitionTable(MusicalKey.CMajor).GoodTransitions[1]);
        // A minor key gets the engine's built-in minor table, not the rock table used for C major.
        Assert.Equal(ChordSuggestionEngine.MinorTable.GoodTransitions[1], rock.GetChordTransitionTable(MusicalKey.AMinor).GoodTransitions[1]);
        Assert.Equal([GeneralMidiFamily.Drums, GeneralMidiFamily.Bass], rock.TypicalInstruments.Select(i => i.Family));
        Assert.Equal(GeneralMidiFamily.Guitar, rock.SignatureInstruments[0].Family);

        // A genre without melody or rhythm profiles, and with an id the catalog lacks, keeps the neutral values.
        var jazz = library.FindByName("Jazz")!;
        Assert.Equal("3/4", jazz.TimeSignature);
        Assert.Equal(GenreProfile.Neutral.PhraseTensionCurve.ToArray(), jazz.PhraseTensionCurve.ToArray());
        Assert.Null(jazz.Chord);
        Assert.True(Assert.Single(jazz.PreferredScales)(PitchClass.D).IsMinor);
    }

    [Fact]
    public async Task ACorruptOrForeignFileIsSkippedAndReported()
    {
        var store = await StoreWith("rock.json");
        // Raw bytes are not a valid encrypted file. array.json decrypts, but its content is an
        // array, not a profile object.
        await File.WriteAllBytesAsync(Path.Combine(_folder, "broken.json"), [1, 2, 3, 4, 5]);
        await CacheProtection.WriteEncryptedAsync(Path.Combine(_folder, "array.json"), "[1, 2]");

        var profiles = store.LoadAll(new RowResolver());

        Assert.True(store.DiscardedCorruptFiles);
        // Both bad files are skipped and flagged, and the valid rock file still loads.
        Assert.Equal("Rock", Assert.Single(profiles).Name);
    }
}
