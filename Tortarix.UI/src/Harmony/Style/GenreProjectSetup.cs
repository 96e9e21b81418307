using System.Collections.Immutable;
using Tortarix.Catalog.Patterns;
using Tortarix.Core;
using Tortarix.Genre.Model;
using Tortarix.Projects;
using Tortarix.Sequencer.BowedStrings;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;
using NoteEvent = Tortarix.Sequencer.Model.NoteEvent;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;
using Tortarix.UI.Instruments.Shared;

namespace Tortarix.UI.Harmony.Style;

/// <summary>
/// Applies genre profile metadata to a project and its tracks — picking
/// instruments, configuring drum patterns and per-section presets.
/// </summary>
public sealed class GenreProjectSetup
{
    private readonly InstrumentMatcher _matcher;
    private readonly PatternStore _patternStore;

    public GenreProjectSetup(InstrumentMatcher matcher, PatternStore patternStore)
    {
        _matcher = matcher;
        _patternStore = patternStore;
    }

    /// <summary>
    /// Applies a pattern definition to a <see cref="DrumPattern"/>,
    /// setting voice steps and populating the accent variation library.
    /// Overwrites any existing custom steps.
    /// </summary>
    public static void ApplyDrumPattern(DrumPatternDefinition pattern, DrumPattern dp)
    {
        foreach (var vp in pattern.Voices)
            ApplyVoice(vp.Voice, vp.Steps, dp);

        // Existing accents are dropped so that applying a pattern again does not pile up
        // duplicates.
        dp.Accents.Clear();
        foreach (var a in pattern.Accents)
        {
            // Each accent starts from a copy of the voice array with no steps set. Only the voices
            // listed in the accent are filled in, so the accent never inherits the main pattern's
            // steps.
            var accentDp = new DrumPattern((DrumVoice[])dp.Voices.Clone(), dp.StepCount, dp.Map)
            {
                Name = a.Name,
                LengthTicks = dp.LengthTicks
            };
            foreach (var vp in a.Voices)
                ApplyVoice(vp.Voice, vp.Steps, accentDp);

            dp.Accents.Add(new DrumAccentPattern(accentDp)
            {
                Name = a.Name,
                PlayEveryNBars = a.PlayEveryNBars
            });
        }
    }

    /// <summary>
    /// Sets drum pattern steps on the given drum track based on the genre's
    /// drum-pattern presets per section role.
    /// </summary>
    public void ApplyDrumPatterns(GenreProfile profile, Project project, Track drumTrack)
    {
        ApplyDrumSectionPresets(project, profile, drumTrack, _patternStore);
    }

    /// <summary>
    /// Resolves preset keys from section definitions and applies them to each
    /// track's per-section data. Drum tracks get drum patterns, bowed-string
    /// tracks get bowing patterns, wind tracks get phrase patterns.
    /// Other track types are skipped (use contour generator presets instead).
    /// </summary>
    public static void ApplySectionPresets(Project project,
        GenreProfile profile, PatternStore patternStore)
    {
        var definitions = profile.SongStructure.AvailableSections;

        foreach (var track in project.Tracks)
        {
            switch (track.Type)
            {
                case TrackType.Drums:
                    // Drum presets are looked up under the "drums" key inside
                    // ApplyDrumSectionPresets, not through PatternPresetKeys. Tracks of any other
                    // type are skipped here.
                    ApplyDrumSectionPresets(project, profile, track, patternStore);
                    break;
                case TrackType.Wind:
                    ApplySectionPresets<WindPhrasePresetDefinition, WindPattern>(
                        project, definitions, track, PatternPresetKeys.WindPhrase,
                        patternStore.GetWindPhrasePreset, ApplyWindPhrasePreset);
                    break;
                case TrackType.BowedStrings:
                    ApplySectionPresets<StringBowingPresetDefinition, BowedStringsPattern>(
                        project, definitions, track, PatternPresetKeys.StringBowing,
                        patternStore.GetStringBowingPreset, ApplyStringBowingPreset);
                    break;
            }
        }
    }

    /// <summary>
    /// Applies a string bowing definition to a <see cref="BowedStringsPattern"/>.
    /// </summary>
    public static void ApplyStringBowingPreset(StringBowingPresetDefinition preset, BowedStringsPattern bp)
    {
        if (preset.Rhythm.IsDefaultOrEmpty) return;

        if (preset.ToneMode is { } toneMode)
            bp.ToneColor = MapStringToneMode(toneMode);

        var stroke = new BowStroke { StartTick = 0, Direction = Sequencer.BowedStrings.BowDirection.DownBow };
        long currentStart = 0;

        for (int i = 0; i < preset.Rhythm.Length; i++)
        {
            // Rhythm values are in beats, at 480 ticks per beat. A value of 0.5 gives 240 ticks.
            // Values that truncate to zero or below are skipped without advancing the start, so
            // the following notes close up the gap.
            long dur = (long)(preset.Rhythm[i] * 480);
            if (dur <= 0) continue;
            // Degrees are semitone offsets from MIDI 60. When Degrees or Velocities is shorter
            // than Rhythm, the note falls back to 60 and 0.8 velocity.
            int degree = i < preset.Degrees.Length ? preset.Degrees[i] : 0;
            int midi = 60 + degree;
            float vel = i < preset.Velocities.Length ? (float)preset.Velocities[i] : 0.8f;

            var note = new Sequencer.Model.NoteEvent(
                Note.FromMidi(midi), currentStart, dur, vel);
            stroke.AddNote(note);
            currentStart += dur;
        }

        // Transitions sit between consecutive notes. Extra Bowing entries are ignored, and missing
        // ones leave the stroke's default transition in place.
        for (int i = 0; i < stroke.Transitions.Count && i < preset.Bowing.Length; i++)
            stroke.SetTransition(i, MapBowingStyle(preset.Bowing[i]));

        if (preset.DynamicStart is { } ds) stroke.Dynamics.Start = ds;
        if (preset.DynamicEnd is { } de) stroke.Dynamics.End = de;
        if (preset.DynamicCurve is { } dc) stroke.Dynamics.Curve = (Sequencer.Wind.DynamicCurve)dc;

        // The pattern is replaced with a single stroke, even when every duration was skipped and
        // the stroke has no notes. The early return above leaves the pattern untouched only when
        // Rhythm is empty or default.
        bp.Strokes.Clear();
        bp.Strokes.Add(stroke);
    }

    /// <summary>
    /// Sets string bowing stroke notes and transitions on the given strings
    /// track based on the genre's stringBowing-pattern presets per section role.
    /// </summary>
    public void ApplyStringBowingPresets(GenreProfile profile, Project project, Track stringsTrack)
    {
        ApplySectionPresets<StringBowingPresetDefinition, BowedStringsPattern>(
            project, profile.SongStructure.AvailableSections, stringsTrack,
            PatternPresetKeys.StringBowing,
            _patternStore.GetStringBowingPreset, ApplyStringBowingPreset);
    }

    /// <summary>
    /// Applies a wind phrase definition to a <see cref="WindPattern"/>.
    /// </summary>
    public static void ApplyWindPhrasePreset(WindPhrasePresetDefinition preset, WindPattern wp)
    {
        if (preset.Rhythm.IsDefaultOrEmpty) return;

        if (preset.ToneMode is { } toneMode)
            wp.ToneMode = MapWindToneMode(toneMode);

        var phrase = new WindPhrase { StartTick = 0 };
        long currentStart = 0;

        for (int i = 0; i < preset.Rhythm.Length; i++)
        {
            // This uses the same beat-to-tick conversion as the bowing preset: 480 ticks per beat,
            // with zero and negative durations skipped.
            long dur = (long)(preset.Rhythm[i] * 480);
            if (dur <= 0) continue;
            int degree = i < preset.Degrees.Length ? preset.Degrees[i] : 0;
            int midi = 60 + degree;
            float vel = i < preset.Velocities.Length ? (float)preset.Velocities[i] : 0.8f;

            var note = new Sequencer.Model.NoteEvent(
                Note.FromMidi(midi), currentStart, dur, vel);
            phrase.AddNote(note);
            currentStart += dur;
        }

        // Tonguing entries beyond the phrase's transition count are ignored.
        for (int i = 0; i < phrase.Transitions.Count && i < preset.Tonguing.Length; i++)
            phrase.SetTransition(i, preset.Tonguing[i]);

        if (preset.DynamicStart is { } ds) phrase.Dynamics.Start = ds;
        if (preset.DynamicEnd is { } de) phrase.Dynamics.End = de;
        if (preset.DynamicCurve is { } dc) phrase.Dynamics.Curve = (Sequencer.Wind.DynamicCurve)dc;

        // Any existing phrases are discarded, and the pattern ends up holding exactly one phrase.
        wp.Phrases.Clear();
        wp.Phrases.Add(phrase);
    }

    /// <summary>
    /// Sets wind phrase notes and transitions on the given wind track based
    /// on the genre's windPhrase-pattern presets per section role.
    /// </summary>
    public void ApplyWindPhrasePresets(GenreProfile profile, Project project, Track windTrack)
    {
        ApplySectionPresets<WindPhrasePresetDefinition, WindPattern>(
            project, profile.SongStructure.AvailableSections, windTrack,
            PatternPresetKeys.WindPhrase,
            _patternStore.GetWindPhrasePreset, ApplyWindPhrasePreset);
    }

    /// <summary>
    /// Builds the section arrangement from the genre profile as a list
    /// of (name, role, bars) tuples suitable for populating an empty project.
    /// Returns null when the genre defines no arrangement.
    /// </summary>
    public IReadOnlyList<(string Name, SectionRole Role, int Bars)>? BuildArrangement(GenreProfile profile)
    {
        var roles = profile.SongStructure.DefaultArrangement;
        if (roles.IsDefaultOrEmpty) return null;

        var available = profile.SongStructure.AvailableSections;
        return roles.Select(role =>
        {
            var def = available.FirstOrDefault(d => d.Role == role);
            // Fallbacks match BuildProjectStructure: the role name and 8 bars when the role has no
            // definition.
            return (def?.Name ?? role.ToString(), role, def?.TypicalBars ?? 8);
        }).ToList();
    }

    /// <summary>
    /// Builds a fresh project skeleton based on genre — tempo, key, and either
    /// empty sections or a minimal starter structure. Instrument tracks are
    /// created by the caller (async, requires instrument loading).
    /// </summary>
    public static Project BuildProjectStructure(int bpm, MusicalKey key,
        GenreProfile profile, PatternStore patternStore,
        ArrangementMode mode)
    {
        var project = new Project
        {
            Name = "Untitled",
            Bpm = bpm,
            Key = key,
            Genre = profile
        };

        // Populate section skeleton from genre arrangement.
        var arrangement = profile.SongStructure.DefaultArrangement;
        var available = profile.SongStructure.AvailableSections;

        if (!arrangement.IsDefaultOrEmpty)
        {
            foreach (var role in arrangement)
            {
                var def = available.FirstOrDefault(d => d.Role == role);
                var name = def?.Name ?? role.ToString();
                var bars = def?.TypicalBars ?? 8;
                // When several definitions share a role, only the first one found is used.
                project.Structure.Sections.Add(new SectionRegion(name, role, bars));
            }
        }
        else
        {
            // Default skeleton for genres without an explicit arrangement.
            AddDefaultSkeleton(project);
        }

        // Create instrument tracks (sync) then populate placements if requested. The two modes
        // follow the startup dialog's hints: Sections sets up the genre's instrument tracks to fill
        // in; FreeForm starts with an empty timeline.
        if (mode == ArrangementMode.Sections)
            CreateInstrumentTracks(project, profile);

        // Guard: ensure at least one track exists so placements aren't empty.
        if (project.Tracks.Count == 0)
            project.Tracks.Add(new Track("Melody"));

        // Populate arrangement placements.
        if (mode != ArrangementMode.FreeForm)
        {
            foreach (var track in project.Tracks)
            {
                foreach (var section in project.Structure.Sections)
                {
                    // Each track gets its own fresh pattern per section, placed at the section's
                    // start tick. The sections must already be complete at this point, because
                    // each start is computed from the section order.
                    var pattern = TrackPatternFactory.CreateFresh(track,
                        $"{section.Name} — {track.Name}", section.LengthTicks);
                    var startTick = project.Structure.SectionStartTick(section);
                    track.AddPlacement(new PatternPlacement(pattern, startTick));
                }
            }

            // Presets are applied after placements exist, so that GetOrCreateData finds or creates
            // the per-section data.
            ApplySectionPresets(project, profile, patternStore);
        }

        return project;
    }

    /// <summary>
    /// Adds the minimal starter section structure (Verse → Chorus × 2). This
    /// method is sync and safe to call from an async context after instrument
    /// tracks have been loaded.
    /// </summary>
    internal static void AddDefaultSkeleton(Project project)
    {
        project.Structure.Sections.Add(new SectionRegion("Verse", SectionRole.Verse, 8));
        project.Structure.Sections.Add(new SectionRegion("Chorus", SectionRole.Chorus, 8));
        project.Structure.Sections.Add(new SectionRegion("Verse 2", SectionRole.Verse, 8));
        project.Structure.Sections.Add(new SectionRegion("Chorus 2", SectionRole.Chorus, 8));
    }

    /// <summary>
    /// Creates up to three instrument tracks from the genre's signature
    /// instruments, then one per remaining track type from the typical
    /// instruments. Synchronous — creates track data without loading
    /// instruments. The caller is responsible for adding placements and
    /// applying section presets.
    /// </summary>
    public static void CreateInstrumentTracks(Project project, GenreProfile profile)
    {
        // Precondition: this method must be called on an empty project — it adds tracks
        // without removing existing ones or reconciling placements.
        if (project.Tracks.Count > 0)
            throw new InvalidOperationException(
                "Cannot create instrument tracks when tracks already exist.");

        // Keyed by track type and family: bass and keys share the Melodic type and still get a
        // track each.
        var addedTrackTypes = new HashSet<(TrackType, GeneralMidiFamily)>();

        // Signature instruments come first, and only the first three are taken. Their track type and
        // family then block typical instruments of the same type and family below, so each gets at
        // most one track from the typical list.
        foreach (var info in profile.SignatureInstruments.Take(3))
        {
            var trackType = TrackTypeFromFamily(info.Family, info.GeneralMidiProgram);
            project.Tracks.Add(new Track(info.Name)
            {
                Type = trackType,
                GeneralMidiProgram = info.GeneralMidiProgram,
                Volume = Track.DefaultVolume(trackType)
            });
            addedTrackTypes.Add((trackType, info.Family));
        }

        var remaining = profile.TypicalInstruments
            .Select(i => (Info: i, TrackType: TrackTypeFromFamily(i.Family, i.GeneralMidiProgram)))
            .GroupBy(x => (x.TrackType, x.Info.Family));

        foreach (var group in remaining)
        {
            // A type and family is skipped when a signature instrument already supplied it. Two
            // signature instruments of the same type and family can still both produce tracks.
            if (addedTrackTypes.Contains(group.Key)) continue;

            var info = PickByWeight(group.Select(x => x.Info));
            var type = group.Key.TrackType;
            project.Tracks.Add(new Track(info.Name)
            {
                Type = type,
                GeneralMidiProgram = info.GeneralMidiProgram,
                Volume = Track.DefaultVolume(type)
            });
            addedTrackTypes.Add(group.Key);
        }
    }

    /// <summary>Whether any section in the genre has drum preset data.</summary>
    public static bool HasDrumPatterns(GenreProfile profile) =>
        !profile.SongStructure.AvailableSections.IsDefaultOrEmpty &&
        profile.SongStructure.AvailableSections.Any(s => s.GetPreset("drums") is not null);

    /// <summary>Whether any section in the genre has string bowing preset data.</summary>
    public static bool HasStringBowingPresets(GenreProfile profile) =>
        !profile.SongStructure.AvailableSections.IsDefaultOrEmpty &&
        profile.SongStructure.AvailableSections.Any(s => s.GetPreset("stringBowing") is not null);

    /// <summary>Whether any section in the genre has wind phrase preset data.</summary>
    public static bool HasWindPhrasePresets(GenreProfile profile) =>
        !profile.SongStructure.AvailableSections.IsDefaultOrEmpty &&
        profile.SongStructure.AvailableSections.Any(s => s.GetPreset("windPhrase") is not null);

    /// <summary>
    /// Resolves an instrument ID for each track based on the genre profile.
    /// Instruments are matched by family (from the track's General MIDI program)
    /// with name-keyword fallback. Returns a list of (track, instrumentId) pairs
    /// for tracks that got a successful match.
    /// </summary>
    public IReadOnlyList<(Track Track, string InstrumentId)> MatchInstrumentsForTracks(
        GenreProfile profile, IReadOnlyList<Track> tracks)
    {
        var result = new List<(Track, string)>();
        var unmatched = new HashSet<string>();

        foreach (var track in tracks)
        {
            // Tracks that already have an instrument are left out of the result entirely, not
            // returned with their existing ID.
            if (track.InstrumentId is not null) continue; // already set

            string? id = null;
            if (track.GeneralMidiProgram is { } program)
            {
                var family = GeneralMidiFamilyExtensions.FamilyFromProgram(program);
                id = _matcher.FindBestMatch(family, track.Name, program);
            }
            else if (track.Type == TrackType.Drums)
            {
                id = _matcher.FindBestMatch(GeneralMidiFamily.Drums, track.Name);
            }
            // Bass tracks have no track type of their own; a melodic track named for a bass is one
            // (a double bass or a bassoon has its own track type).
            else if (track.Type == TrackType.Melodic && track.Name.Contains("bass", StringComparison.OrdinalIgnoreCase))
            {
                // No GM program on a bass track — try matching by name keyword against the bass family.
                id = _matcher.FindBestMatch(GeneralMidiFamily.Bass, track.Name);
            }
            else
            {
                // For tracks with no program, try all profile instruments that haven't been matched.
                foreach (var info in profile.TypicalInstruments.Concat(profile.SignatureInstruments)
                             .DistinctBy(i => i.Name))
                {
                    var match = _matcher.FindBestMatch(info);
                    // The set is shared across tracks, so each matched instrument ID goes to at
                    // most one track without a program. It never sees the IDs matched by the
                    // program, drum or bass branches.
                    if (match is not null && unmatched.Add(match)) // only match once per instrument
                    {
                        id = match;
                        break;
                    }
                }

                // Fallback: directly target a piano if no shared instrument was found and the track wants piano or organ
                if (track.Type == TrackType.Melodic && id is null)
                {
                    id = _matcher.FindBestMatch(GeneralMidiFamily.Piano, "piano");
                }
            }

            if (id is not null)
                result.Add((track, id));
        }

        return result;
    }

    /// <summary>
    /// Resolves instrument IDs for all signature instruments in the genre profile.
    /// Returns a list of (info, family, gmProgram, matchedId) for display in a UI section.
    /// </summary>
    public IReadOnlyList<(string Name, GeneralMidiFamily Family, int? GmProgram, string MatchedId)> MatchSignatureInstruments(
        GenreProfile profile, int maxCount = 3)
    {
        var result = new List<(string, GeneralMidiFamily, int?, string)>();

        foreach (var info in profile.SignatureInstruments.Take(maxCount))
        {
            var id = _matcher.FindBestMatch(info);
            if (id is not null)
                result.Add((info.Name, info.Family, info.GeneralMidiProgram, id));
        }

        return result;
    }

    /// <summary>
    /// Resolves instrument IDs for typical instruments in the genre profile,
    /// grouped by family, excluding any already used in signature instruments.
    /// </summary>
    public IReadOnlyList<(string Name, GeneralMidiFamily Family, int? GmProgram, string MatchedId)> MatchTypicalInstruments(
        GenreProfile profile, IReadOnlyCollection<string> usedInstrumentIds)
    {
        var result = new List<(string, GeneralMidiFamily, int?, string)>();
        var used = new HashSet<string>(usedInstrumentIds);

        foreach (var group in profile.TypicalInstruments
                     .GroupBy(i => i.Family)
                     .Where(g => g.Key != GeneralMidiFamily.Drums))
        {
            var info = PickByWeight(group);
            var id = _matcher.FindBestMatch(info);
            // The set is seeded with the caller's IDs, so an instrument already in use is skipped.
            // The set also prevents two families from resolving to the same ID.
            if (id is not null && used.Add(id))
                result.Add((info.Name, group.Key, info.GeneralMidiProgram, id));
        }

        return result;
    }

    /// <summary>
    /// Returns the suggested key index for the genre, or 0 if no preferred scales are defined.
    /// </summary>
    public int SuggestKeyIndex(GenreProfile profile, IReadOnlyList<MusicalKey> availableKeys)
    {
        if (profile.PreferredScales.IsEmpty) return 0;

        var first = profile.PreferredScales[0];
        var scale = first(PitchClass.C);
        // The steps are read from a scale built on C. When the first two steps sum to 3 or less
        // (for example 2+1), the third degree lies within three semitones of the root, so the
        // scale is treated as minor and A minor is preferred.
        if (scale.StepPattern.Length >= 2 &&
            scale.StepPattern[0] + scale.StepPattern[1] <= 3)
        {
            var aMinor = MusicalKey.AMinor;
            int idx = -1;
            for (int i = 0; i < availableKeys.Count; i++)
            {
                if (availableKeys[i] == aMinor)
                {
                    idx = i;
                    break;
                }
            }

            // If A minor is not among the available keys, the index falls back to 0, the same as
            // for a non-minor scale.
            return idx >= 0 ? idx : 0;
        }

        return 0;
    }

    /// <summary>Maps a General MIDI family to a <see cref="TrackType"/>.</summary>
    public static TrackType TrackTypeFromFamily(GeneralMidiFamily family, int? gmProgram)
    {
        return family switch
        {
            GeneralMidiFamily.Bass => TrackType.Melodic,
            GeneralMidiFamily.Strings or GeneralMidiFamily.Ensemble => TrackType.BowedStrings,
            GeneralMidiFamily.Ethnic when gmProgram >= 33 && gmProgram <= 38 => TrackType.Melodic, // electric bass range
            GeneralMidiFamily.Reed or GeneralMidiFamily.Pipe => TrackType.Wind,
            GeneralMidiFamily.Piano => TrackType.Melodic,
            GeneralMidiFamily.Drums => TrackType.Drums,
            _ => TrackType.Melodic
        };
    }

    /// <summary>
    /// Applies the genre's default section-preset structure to a project.
    /// Sets per-section preset data on drum tracks from section definitions.
    /// </summary>
    internal static void ApplyDrumSectionPresets(Project project,
        GenreProfile profile, Track drumTrack, PatternStore patternStore)
    {
        var definitions = profile.SongStructure.AvailableSections;

        foreach (var section in project.Structure.Sections)
        {
            // With no section definitions, every section is skipped and no data is created.
            if (definitions.IsDefaultOrEmpty) continue;

            var def = definitions.FirstOrDefault(d => d.Role == section.Role);
            // A section whose role has no definition, or no drums key, keeps whatever drum data it
            // already has.
            if (def?.GetPreset("drums") is not { } presetKey) continue;

            var preset = patternStore.GetDrumPattern(presetKey);
            if (preset is null) continue;

            // Data that is not a DrumPattern is left as is. The call may still create data for the
            // section as a side effect.
            if (project.GetOrCreateData(section, drumTrack) is DrumPattern dp)
                ApplyDrumPattern(preset, dp);
        }
    }

    /// <summary>
    /// Resolves a preset key from each section's definition and applies the
    /// preset to the track's per-section data via a caller-supplied delegate.
    /// Silently skips sections/tracks where the preset is missing or data is
    /// the wrong type.
    /// </summary>
    internal static void ApplySectionPresets<TPreset, TPattern>(
        Project project,
        ImmutableArray<SectionDefinition> available,
        Track track,
        string presetKey,
        Func<string, TPreset?> getPreset,
        Action<TPreset, TPattern> applyPreset)
        where TPreset : class
        where TPattern : class
    {
        // The empty check runs before the loop, so a profile without definitions never creates
        // per-section data.
        if (available.IsDefaultOrEmpty) return;

        foreach (var section in project.Structure.Sections)
        {
            var def = available.FirstOrDefault(d => d.Role == section.Role);
            if (def?.GetPreset(presetKey) is not { } name) continue;

            var preset = getPreset(name);
            if (preset is null) continue;

            // When the data is not of the expected pattern type, the preset is skipped without
            // error.
            if (project.GetOrCreateData(section, track) is TPattern pattern)
                applyPreset(preset, pattern);
        }
    }

    /// <summary>
    /// Writes a voice's step values into a drum pattern by parsing the
    /// voice name as a <see cref="DrumVoiceRole"/> and finding that voice.
    /// </summary>
    private static void ApplyVoice(string voiceName, IReadOnlyList<double> steps, DrumPattern dp)
    {
        // Voice names are matched case-insensitively. An unknown name, or a role with no voice in
        // this pattern, is skipped silently.
        if (!Enum.TryParse<DrumVoiceRole>(voiceName, true, out var role)) return;
        
        int idx = Array.FindIndex(dp.Voices, v => v.Role == role);
        if (idx < 0) return;

        // Steps beyond the pattern's StepCount are ignored. When the input is shorter, the
        // remaining steps keep their previous state.
        for (int step = 0; step < Math.Min(steps.Count, dp.StepCount); step++)
        {
            dp.Steps[idx, step] = steps[step] > 0;
            // A zero or negative step turns the hit off but keeps the old velocity, so re-enabling
            // that step later restores its level.
            dp.Velocities[idx, step] = steps[step] > 0 ? (float)steps[step] : dp.Velocities[idx, step];
        }
    }

    private static BowingStyle MapBowingStyle(BowStrokeType type) => type switch
    {
        BowStrokeType.Slur => BowingStyle.Legato,
        BowStrokeType.Detache => BowingStyle.Detache,
        BowStrokeType.Staccato or BowStrokeType.Spiccato => BowingStyle.Staccato,
        BowStrokeType.Marcato => BowingStyle.Accent,
        _ => BowingStyle.Detache
    };

    private static BowToneColor MapStringToneMode(StringArticulation mode) => mode switch
    {
        StringArticulation.SulPonticello                                       => BowToneColor.SulPonticello,
        StringArticulation.Flautando       or StringArticulation.Harmonics     => BowToneColor.Harmonics,
        StringArticulation.SulTasto                                            => BowToneColor.SulTasto,
        StringArticulation.Tremolo         or StringArticulation.BowedTremolo  => BowToneColor.Tremolo,
        StringArticulation.ColLegnoBattuto or StringArticulation.ColLegnoTratto => BowToneColor.ColLegno,
        _                                                                      => BowToneColor.Arco
    };

    private static ToneMode MapWindToneMode(WindArticulation mode) => mode switch
    {
        WindArticulation.FlutterTongue => ToneMode.Flutter,
        _                              => ToneMode.Full
    };

    /// <summary>
    /// Picks an instrument from a group by weighted random selection.
    /// Falls back to a uniform pick when the weights sum to zero or less.
    /// </summary>
    private static GenreInstrument PickByWeight(IEnumerable<GenreInstrument> candidates)
    {
        var arr = candidates as GenreInstrument[] ?? candidates.ToArray();
        float total = arr.Sum(i => i.Weight);
        // Zero or negative total weight falls back to a uniform pick. An empty candidate list
        // throws here, but the callers only pass non-empty groups, since GroupBy never yields an
        // empty group.
        if (total <= 0) return arr[Random.Shared.Next(arr.Length)];

        // The roll falls in [0, total). With weights 1, 3 and 0 (total 4), a roll of 0.5 picks the
        // first, 2.9 picks the second, and the zero-weight item is never chosen.
        float roll = (float)(Random.Shared.NextDouble() * total);
        float cumulative = 0;
        foreach (var inst in arr)
        {
            cumulative += inst.Weight;
            if (roll < cumulative) return inst;
        }
        // This is reached only when float rounding leaves the roll at or above the final
        // cumulative sum. The last item absorbs that remainder.
        return arr[^1];
    }
}
