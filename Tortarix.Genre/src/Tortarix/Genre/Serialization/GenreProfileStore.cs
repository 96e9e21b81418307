using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using GenreFileSchema;
using Tortarix.Core;
using Tortarix.Core.Security;
using Tortarix.Genre.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;

namespace Tortarix.Genre.Serialization;

/// <summary>
/// Reads the genre files the catalog sync keeps in one folder (one encrypted JSON object per
/// file, in the <see cref="GenreFile"/> format), resolves the profiles each file names and maps
/// both onto <see cref="GenreProfile"/>.
/// </summary>
/// <remarks>
/// Choices the file format leaves open, which the catalog data follows:
/// <list type="bullet">
///   <item>the keys of <c>profiles</c> are the profile kinds "harmony", "melody", "rhythm", "bass"
///   and "chord";</item>
///   <item>the key of a <c>sections</c> entry is its <see cref="SectionRole"/> name;</item>
///   <item>a section's <c>catalogRefs</c> name its pattern presets: <c>type</c> is the
///   <see cref="PatternPresetKeys"/> key and <c>id</c> the preset's name;</item>
///   <item><c>preferredScales</c> holds mode names ("major", "minor", "dorian", "minor
///   pentatonic" …) as <see cref="MusicalKey"/> writes them after the root.</item>
/// </list>
/// </remarks>
public sealed class GenreProfileStore(string genresPath)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Whether the last <see cref="LoadAll"/> skipped a file it could not read.</summary>
    public bool DiscardedCorruptFiles { get; private set; }

    public IReadOnlyList<GenreProfile> LoadAll(IProfileJsonResolver resolver)
    {
        DiscardedCorruptFiles = false;
        var profiles = new List<GenreProfile>();
        if (!Directory.Exists(genresPath)) return profiles;

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.GetFiles(genresPath).Order(StringComparer.Ordinal))
        {
            GenreProfile profile;
            try
            {
                var file = JsonSerializer.Deserialize<GenreFile>(CacheProtection.ReadEncrypted(path), Options)
                           ?? throw new JsonException("The file holds no genre.");
                profile = Map(file, resolver);
            }
            catch (Exception ex)
            {
                Logger.Warn($"[genres] Discarded unreadable genre file {Path.GetFileName(path)}: {ex.Message}");
                DiscardedCorruptFiles = true;
                continue;
            }

            // The library keys genres by name ignoring case, so a second genre of the same name is left out.
            if (names.Add(profile.Name))
                profiles.Add(profile);
            else
                Logger.Warn($"[genres] Skipped {Path.GetFileName(path)}: a genre named '{profile.Name}' is already loaded");
        }
        return profiles;
    }

    private static GenreProfile Map(GenreFile file, IProfileJsonResolver resolver)
    {
        var harmony = ResolveProfile<HarmonyProfile>(file, "harmony", resolver);
        var melodyPreset = ResolveProfile<MelodyPresetProfile>(file, "melody", resolver);
        var rhythm = ResolveProfile<RhythmProfile>(file, "rhythm", resolver);
        var bass = ResolveProfile<BassPresetProfile>(file, "bass", resolver);
        var chord = ResolveProfile<ChordPresetProfile>(file, "chord", resolver);
        var melody = melodyPreset?.Melody;
        var neutral = GenreProfile.Neutral;

        return neutral with
        {
            Name = file.Name,
            Description = file.Description,
            MainGenre = file.GenreCategory,
            TempoRange = file.Tempo is { } tempo ? (tempo.Min, tempo.Max) : neutral.TempoRange,
            TimeSignature = file.TimeSignature,
            SwingRatio = (float)(file.SwingRatio ?? 0),
            HarmonicRhythm = (float?)file.HarmonicRhythm,
            BaseVelocity = (float)(file.Generators?.BaseVelocity ?? neutral.BaseVelocity),
            Humanize = (float?)file.Generators?.Humanize,
            NoteDensity = (float)(file.Generators?.NoteDensity ?? neutral.NoteDensity),
            RestProbability = (float?)file.Generators?.RestProbability,
            Temperature = (float)(file.Generators?.Temperature ?? neutral.Temperature),
            ChordToNoteRatio = (float?)harmony?.ChordToNoteRatio,
            SongStructure = new SongStructure
            {
                AvailableSections = MapSections(file.Sections),
                DefaultArrangement = [.. ParseNames<SectionRole>(file.DefaultArrangement)],
            },
            GrooveTemplates = rhythm?.GrooveTemplates is { } grooves
                ? [.. grooves.Select(g => new GroovePattern(g.Name, ToFloats(g.Steps)))]
                : neutral.GrooveTemplates,
            RhythmWeights = ToFloats(rhythm?.RhythmWeights),
            PhraseTensionCurve = melodyPreset?.PhraseTensionCurve is { Length: > 0 } curve ? ToFloats(curve) : neutral.PhraseTensionCurve,
            TypicalPhraseLengthBars = melodyPreset?.TypicalPhraseLengthBars ?? neutral.TypicalPhraseLengthBars,
            Contour = melody?.Contour,
            MaxGoodMelodyInterval = melody?.MaxGoodMelodyInterval ?? neutral.MaxGoodMelodyInterval,
            AllowChromaticNeighbors = melody?.AllowChromaticNeighbors ?? neutral.AllowChromaticNeighbors,
            MaxLeapSemitones = melody?.MaxLeapSemitones ?? neutral.MaxLeapSemitones,
            PhraseRepetition = (float?)melody?.PhraseRepetition,
            TargetNoteCount = (float?)melody?.TargetNoteCount,
            NoteLengthBias = melody?.NoteLength is { } bias
                ? new Model.NoteLengthBias((float)(bias.Whole ?? 0), (float)(bias.Half ?? 0), (float)(bias.Quarter ?? 0), (float)(bias.Eighth ?? 0), (float)(bias.Sixteenth ?? 0))
                : null,
            PreferredOctaveRange = melody?.PreferredOctaveRange is { } range ? (range.Low, range.High) : null,
            PreferredChordQualities = [.. ParseNames<ChordQuality>(harmony?.PreferredChordQualities)],
            MajorChordTransitions = ToTable(harmony?.MajorChordTransitions),
            MinorChordTransitions = ToTable(harmony?.MinorChordTransitions),
            PreferredScales = [.. (harmony?.PreferredScales ?? []).Where(Scale.ByName.ContainsKey).Select(name => Scale.ByName[name])],
            Bass = bass is null ? null : new BassProfile
            {
                RootLockStrength = (float?)bass.RootLockStrength,
                MaxChordTones = bass.MaxChordTones,
                OctaveJumpProbability = (float?)bass.OctaveJumpProbability,
                GroovePriority = (float?)bass.GroovePriority,
                PreferredOctaveRange = bass.PreferredOctaveRange is { } bassRange ? (bassRange.Low, bassRange.High) : null,
            },
            Chord = chord is null ? null : new ChordProfile
            {
                VoicingFloorOctave = chord.VoicingFloorOctave,
                PreferredOctaveRange = chord.PreferredOctaveRange is { } chordRange ? (chordRange.Low, chordRange.High) : null,
                ExtensionProbability = (float?)chord.ExtensionProbability,
            },
            SignatureInstruments = MapInstruments(file.Instruments?.Signature),
            TypicalInstruments = MapInstruments(file.Instruments?.Typical),
        };
    }

    /// <summary>The profile of one kind the file names; null when it names none or the catalog has no such id.</summary>
    private static T? ResolveProfile<T>(GenreFile file, string kind, IProfileJsonResolver resolver) where T : class
    {
        if (file.Profiles?.GetValueOrDefault(kind) is not { } id) return null;
        if (resolver.Resolve(id) is not { } json)
        {
            Logger.Warn($"[genres] {file.Name}: no {kind} profile '{id}' in the catalog");
            return null;
        }
        return JsonSerializer.Deserialize<T>(json, Options);
    }

    private static ImmutableArray<SectionDefinition> MapSections(Dictionary<string, StyleTemplate>? sections)
    {
        if (sections is null) return ImmutableArray<SectionDefinition>.Empty;
        var builder = ImmutableArray.CreateBuilder<SectionDefinition>();
        foreach (var (key, template) in sections)
        {
            if (!Enum.TryParse<SectionRole>(key, ignoreCase: true, out var role))
            {
                Logger.Warn($"[genres] Section '{key}' names no section role; skipped");
                continue;
            }
            builder.Add(new SectionDefinition
            {
                Name = template.Name,
                Role = role,
                TypicalBars = template.TypicalBars,
                EnergyLevel = (float)template.EnergyLevel,
                HarmonicRhythm = (float?)template.HarmonicRhythm,
                ChordToNoteRatio = (float?)template.ChordToNoteRatio,
                Presets = (template.CatalogRefs ?? [])
                    .GroupBy(r => r.Type)
                    .ToImmutableDictionary(g => g.Key, g => g.First().Id),
            });
        }
        return builder.ToImmutable();
    }

    private static ImmutableArray<GenreInstrument> MapInstruments(InstrumentPreset[]? presets) =>
        presets is null
            ? ImmutableArray<GenreInstrument>.Empty
            : [.. presets.Select(p => new GenreInstrument(
                p.Name,
                p.Description,
                // The file carries no family: a drum kit is drums, otherwise the GM program tells.
                p.DrumKit is not null ? GeneralMidiFamily.Drums : (p.GeneralMidiProgram ?? 0).FamilyFromProgram(),
                p.GeneralMidiProgram,
                (float)(p.Weight ?? 1)))];

    private static ChordTransitionTable? ToTable(VoiceTransitionTable? table) =>
        table is null ? null : new ChordTransitionTable(ToDegrees(table.GoodTransitions), ToDegrees(table.NeutralTransitions));

    /// <summary>The file keys degrees as strings; a key that is not a number is left out.</summary>
    private static Dictionary<int, int[]> ToDegrees(Dictionary<string, int[]>? transitions) =>
        (transitions ?? []).Where(t => int.TryParse(t.Key, out _)).ToDictionary(t => int.Parse(t.Key), t => t.Value);

    private static IEnumerable<T> ParseNames<T>(IEnumerable<string>? names) where T : struct, Enum =>
        (names ?? []).Select(n => Enum.TryParse<T>(n, ignoreCase: true, out var value) ? (T?)value : null)
            .Where(v => v is not null).Select(v => v!.Value);

    private static ImmutableArray<float> ToFloats(double[]? values) =>
        values is null ? ImmutableArray<float>.Empty : [.. values.Select(v => (float)v)];
}
