/*
 * Converts deserialized catalog sync models into immutable definition objects, with one public
 * method per catalog category. Each method copies the shared header fields (version, id, name,
 * description, tags, genres, author) and turns arrays into ImmutableArray. Optional arrays that
 * are null become empty, and nested objects go to private Create helpers. Text naming an enum
 * member goes through one of two ParseEnum overloads: one substitutes a fallback value, the other
 * yields null. The class holds no state, so calls can come in any order.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using App.ArticulationMapping;
using Tortarix;
using Tortarix.Catalog.Patterns;
using Tortarix.Core.Effects;

namespace Catalog.Sync;

/// <summary>
/// Maps catalog sync models into immutable catalog pattern definitions.
/// </summary>
internal static class PatternMapper
{
    /// <summary>
    /// Builds a drum pattern. A missing time signature takes the library default, and a StepsPerBar
    /// of zero or below becomes 16 (0 → 16, 12 → 12). Voices and each voice's Steps must be
    /// non-null, because Select and ToImmutableArray reject null. Accents may be null and then map
    /// to an empty array, but each accent present must carry its own Voices. Drum voices and accent
    /// voices use the same DrumVoicePattern shape, copied step for step.
    /// </summary>
    public static DrumPatternDefinition ToDrumPatternDefinition(DrumPatternModel m) => new()
    {
        Version = m.Version,
        Id = m.Id,
        Name = m.Name,
        Description = m.Description,
        Tags = (m.Tags ?? []).ToImmutableArray(),
        TimeSignature = m.TimeSignature ?? Tortarix.Defaults.TimeSignature,
        StepsPerBar = m.StepsPerBar > 0 ? m.StepsPerBar : 16,
        Genres = ToGenreNames(m.Genres),
        SectionAffinity = (m.SectionAffinity ?? []).ToImmutableArray(),
        CreatedBy = ToAuthorInfo(m.CreatedBy),
        Voices = m.Voices.Select(v => new DrumVoicePattern { Voice = v.Voice, Steps = v.Steps.ToImmutableArray() }).ToImmutableArray(),
        Accents = (m.Accents ?? []).Select(a => new DrumAccent
        {
            Name = a.Name,
            PlayEveryNBars = a.PlayEveryNBars,
            Voices = a.Voices.Select(v => new DrumVoicePattern { Voice = v.Voice, Steps = v.Steps.ToImmutableArray() }).ToImmutableArray(),
        }).ToImmutableArray(),
    };

    /// <summary>
    /// Uses the same header, time signature and 16-step fallback as the drum mapping. Steps is
    /// required and copied as is, while a null Degrees array becomes empty rather than failing.
    /// </summary>
    public static BassPatternDefinition ToBassPatternDefinition(Progression m) => new()
    {
        Version = m.Version,
        Id = m.Id,
        Name = m.Name,
        Description = m.Description,
        Tags = (m.Tags ?? []).ToImmutableArray(),
        TimeSignature = m.TimeSignature ?? Tortarix.Defaults.TimeSignature,
        StepsPerBar = m.StepsPerBar > 0 ? m.StepsPerBar : 16,
        Genres = ToGenreNames(m.Genres),
        SectionAffinity = (m.SectionAffinity ?? []).ToImmutableArray(),
        CreatedBy = ToAuthorInfo(m.CreatedBy),
        Steps = m.Steps.ToImmutableArray(),
        Degrees = (m.Degrees ?? []).ToImmutableArray(),
    };

    /// <summary>
    /// Degrees and Steps must both be present. OctaveOffsets is optional and becomes empty when
    /// null. The three arrays are copied separately, so their lengths are not aligned here.
    /// </summary>
    public static ArpeggioPatternDefinition ToArpeggioPatternDefinition(Pattern m) => new()
    {
        Version = m.Version,
        Id = m.Id,
        Name = m.Name,
        Description = m.Description,
        Tags = (m.Tags ?? []).ToImmutableArray(),
        TimeSignature = m.TimeSignature ?? Tortarix.Defaults.TimeSignature,
        StepsPerBar = m.StepsPerBar > 0 ? m.StepsPerBar : 16,
        Genres = ToGenreNames(m.Genres),
        SectionAffinity = (m.SectionAffinity ?? []).ToImmutableArray(),
        CreatedBy = ToAuthorInfo(m.CreatedBy),
        Degrees = m.Degrees.ToImmutableArray(),
        Steps = m.Steps.ToImmutableArray(),
        OctaveOffsets = (m.OctaveOffsets ?? []).ToImmutableArray(),
    };

    /// <summary>
    /// Each strum step becomes a positional StrumStepDefinition. Direction, string mask, velocity
    /// and strum speed are copied unchanged. Technique and Sustain are parsed case-insensitively,
    /// and text that does not parse (or is null) becomes the enum's zero value rather than null.
    /// </summary>
    public static StrumPatternDefinition ToStrumPatternDefinition(App.ArticulationMapping.Section m) => new()
    {
        Version = m.Version,
        Id = m.Id,
        Name = m.Name,
        Description = m.Description,
        Tags = (m.Tags ?? []).ToImmutableArray(),
        TimeSignature = m.TimeSignature ?? Tortarix.Defaults.TimeSignature,
        StepsPerBar = m.StepsPerBar > 0 ? m.StepsPerBar : 16,
        Genres = ToGenreNames(m.Genres),
        SectionAffinity = (m.SectionAffinity ?? []).ToImmutableArray(),
        CreatedBy = ToAuthorInfo(m.CreatedBy),
        Steps = m.Steps.Select(s => new StrumStepDefinition(s.Direction, s.StringMask, s.Velocity, ParseEnum(s.Technique, default(GuitarBassArticulation)), s.StrumSpeed, ParseEnum(s.Sustain, default(SustainMode)))).ToImmutableArray(),
    };

    /// <summary>
    /// Chord progressions carry no time signature or StepsPerBar, so neither default applies.
    /// Tonality is copied unchanged. Degrees is required, while Alterations, Qualities,
    /// DurationBeats and SectionAffinity fall back to empty arrays, each copied on its own without
    /// comparing lengths.
    /// </summary>
    public static ChordProgressionDefinition ToChordProgressionDefinition(Chord m) => new()
    {
        Version = m.Version,
        Id = m.Id,
        Name = m.Name,
        Description = m.Description,
        Tags = (m.Tags ?? []).ToImmutableArray(),
        Genres = ToGenreNames(m.Genres),
        Tonality = m.Tonality,
        Alterations = (m.Alterations ?? []).ToImmutableArray(),
        Degrees = m.Degrees.ToImmutableArray(),
        Qualities = (m.Qualities ?? []).ToImmutableArray(),
        DurationBeats = (m.DurationBeats ?? []).ToImmutableArray(),
        SectionAffinity = (m.SectionAffinity ?? []).ToImmutableArray(),
        CreatedBy = ToAuthorInfo(m.CreatedBy),
    };

    /// <summary>
    /// If the timing mode is absent or unrecognised, it falls back to RelativeBeat.
    /// </summary>
    public static PianoArticulationPatternDefinition ToPianoArticulationPatternDefinition(App.ArticulationMapping.Pattern m) => new()
    {
        Version = m.Version,
        Id = m.Id,
        Name = m.Name,
        Description = m.Description,
        Tags = (m.Tags ?? []).ToImmutableArray(),
        CreatedBy = ToAuthorInfo(m.CreatedBy),
        TimingMode = ParseEnum(m.TimingMode, ArticulationTimingMode.RelativeBeat),
        Scope = CreateScope(m.Scope),
        Feel = CreateFeel(m.Feel),
        Events = (m.Events ?? []).Select(e => CreateEvent(e)).ToImmutableArray(),
        Pedal = CreatePedal(m.Pedal),
    };

    /// <summary>
    /// Tonguing entries that are unrecognised become Slur. A dynamic or tone field that is
    /// unrecognised becomes null. Rhythm is required.
    /// </summary>
    public static WindPhrasePresetDefinition ToWindPhrasePresetDefinition(TuneProfile m) => new()
    {
        Version = m.Version,
        Id = m.Id,
        Name = m.Name,
        Description = m.Description,
        Tags = (m.Tags ?? []).ToImmutableArray(),
        Genres = ToGenreNames(m.Genres),
        SectionAffinity = (m.SectionAffinity ?? []).ToImmutableArray(),
        CreatedBy = ToAuthorInfo(m.CreatedBy),
        Tonguing = (m.Tonguing ?? []).Select(ParseWindTonguing).ToImmutableArray(),
        DynamicStart = ParseEnum<DynamicLevel>(m.DynamicStart),
        DynamicEnd = ParseEnum<DynamicLevel>(m.DynamicEnd),
        DynamicCurve = ParseEnum<DynamicCurve>(m.DynamicCurve),
        Rhythm = m.Rhythm.ToImmutableArray(),
        Degrees = (m.Degrees ?? []).ToImmutableArray(),
        Velocities = (m.Velocities ?? []).ToImmutableArray(),
        ToneMode = ParseEnum<WindArticulation>(m.ToneMode),
        Subfamily = m.Subfamily,
    };

    /// <summary>
    /// Mirrors the wind preset mapping, with Bowing in place of Tonguing. An unrecognised bow
    /// stroke becomes the zero value of BowStrokeType. Dynamic, curve and tone fields use the
    /// nullable ParseEnum, so empty or unknown text yields null. Rhythm must be non-null.
    /// </summary>
    public static StringBowingPresetDefinition ToStringBowingPresetDefinition(Groove m) => new()
    {
        Version = m.Version,
        Id = m.Id,
        Name = m.Name,
        Description = m.Description,
        Tags = (m.Tags ?? []).ToImmutableArray(),
        Genres = ToGenreNames(m.Genres),
        SectionAffinity = (m.SectionAffinity ?? []).ToImmutableArray(),
        CreatedBy = ToAuthorInfo(m.CreatedBy),
        Bowing = (m.Bowing ?? []).Select(ParseBowStroke).ToImmutableArray(),
        DynamicStart = ParseEnum<DynamicLevel>(m.DynamicStart),
        DynamicEnd = ParseEnum<DynamicLevel>(m.DynamicEnd),
        DynamicCurve = ParseEnum<DynamicCurve>(m.DynamicCurve),
        Rhythm = m.Rhythm.ToImmutableArray(),
        Degrees = (m.Degrees ?? []).ToImmutableArray(),
        Velocities = (m.Velocities ?? []).ToImmutableArray(),
        ToneMode = ParseEnum<StringArticulation>(m.ToneMode),
        Subfamily = m.Subfamily,
    };

    /// <summary>
    /// Each step's Action falls back to the zero OrganStepAction when unparsable, while its
    /// velocity is copied unchanged. Voicing, LeslieSpeed and Registration become null when missing
    /// or unknown. Expression is null when the source CurveSpan is absent.
    /// </summary>
    public static OrganCompingPresetDefinition ToOrganCompingPresetDefinition(Song m) => new()
    {
        Version = m.Version,
        Id = m.Id,
        Name = m.Name,
        Description = m.Description,
        Tags = (m.Tags ?? []).ToImmutableArray(),
        TimeSignature = m.TimeSignature ?? Tortarix.Defaults.TimeSignature,
        StepsPerBar = m.StepsPerBar > 0 ? m.StepsPerBar : 16,
        Genres = ToGenreNames(m.Genres),
        SectionAffinity = (m.SectionAffinity ?? []).ToImmutableArray(),
        CreatedBy = ToAuthorInfo(m.CreatedBy),
        Steps = m.Steps.Select(s => new Tortarix.Sequencer.Articulation.OrganCompingStep(ParseEnum(s.Action, default(OrganStepAction)), s.Velocity)).ToImmutableArray(),
        Voicing = ParseEnum<OrganVoicing>(m.Voicing),
        Expression = CreateExpression(m.Expression),
        LeslieSpeed = ParseEnum<LeslieSpeed>(m.LeslieSpeed),
        Registration = ParseEnum<OrganRegistration>(m.Registration),
    };

    /// <summary>
    /// Unlike the pattern mappings, TimeSignature is copied without the library default, so a null
    /// stays null. A missing TempoRange also stays null instead of gaining default bounds. Sections
    /// is required. Within each section, generator refs, preset refs and instruments default to
    /// empty. Both ref lists map to the same ArrangementCatalogRef shape of category, type and id.
    /// </summary>
    public static ArrangementDefinition ToArrangementDefinition(Composition m) => new()
    {
        Version = m.Version,
        Id = m.Id,
        Name = m.Name,
        Description = m.Description,
        Tags = (m.Tags ?? []).ToImmutableArray(),
        Genres = ToGenreNames(m.Genres),
        CreatedBy = ToAuthorInfo(m.CreatedBy),
        TimeSignature = m.TimeSignature,
        TempoRange = m.TempoRange is null ? null : new ArrangementTempoRange
        {
            Min = m.TempoRange.Min,
            Max = m.TempoRange.Max,
        },
        Sections = m.Sections.Select(s => new ArrangementSectionDefinition
        {
            Role = s.Role,
            Bars = s.Bars,
            EnergyLevel = s.EnergyLevel,
            ChordProgressionRef = s.ChordProgressionRef,
            GeneratorRefs = (s.GeneratorRefs ?? []).Select(r => new ArrangementCatalogRef
            {
                Category = r.Category,
                Type = r.Type,
                Id = r.Id,
            }).ToImmutableArray(),
            PresetRefs = (s.PresetRefs ?? []).Select(r => new ArrangementCatalogRef
            {
                Category = r.Category,
                Type = r.Type,
                Id = r.Id,
            }).ToImmutableArray(),
            Instruments = (s.Instruments ?? []).ToImmutableArray(),
        }).ToImmutableArray(),
    };

    /// <summary>Maps a catalog effects preset into an <see cref="EffectComboDefinition"/>.</summary>
    public static EffectComboDefinition ToEffectComboDefinition(Preset m) => new()
    {
        Version = m.Version,
        Id = m.Id,
        Name = m.Name,
        Description = m.Description,
        Tags = (m.Tags ?? []).ToImmutableArray(),
        Genres = ToGenreNames(m.Genres),
        InstrumentHints = (m.InstrumentHints ?? []).ToImmutableArray(),
        Category = m.Category,
        CreatedBy = ToAuthorInfo(m.CreatedBy),
        Effects = m.Effects.Select(e => new EffectComboEntry
        {
            Slot = ParseSlot(e.Slot),
            Enabled = e.Enabled,
            PresetName = e.PresetName,
            Parameters = e.Parameters is not null
                ? e.Parameters.ToImmutableDictionary()
                : ImmutableDictionary<string, double>.Empty,
        }).ToImmutableArray(),
        AutomationLanes = (m.AutomationLanes ?? []).Select(l => new EffectComboAutomationLane
        {
            Slot = ParseSlot(l.Slot),
            ParameterName = l.ParameterName,
            Shape = l.Shape,
            Points = l.Points.Select(p => new EffectComboAutomationPoint
            {
                Position = p.Position,
                Value = p.Value,
            }).ToImmutableArray(),
        }).ToImmutableArray(),
    };

    /// <summary>
    /// Returns null for a missing creator, so every definition's CreatedBy may be null. Otherwise
    /// it copies id, name and picture URL into a new AuthorInfo.
    /// </summary>
    internal static AuthorInfo? ToAuthorInfo(CreatorModel? m) => m is null ? null
        : new AuthorInfo { Id = m.Id, Name = m.Name, PictureUrl = m.PictureUrl };

    /// <summary>
    /// Reduces each genre object to its MainGenre text. A null array gives an empty result, but the
    /// elements themselves must be non-null, since the null-forgiving dereference does no check.
    /// </summary>
    internal static ImmutableArray<string> ToGenreNames(Genre?[]? genres)
        => (genres ?? []).Select(g => g!.MainGenre).ToImmutableArray();

    /// <summary>
    /// Maps an optional dynamic shape for piano feel. From and To default to MF when missing or
    /// unknown, so a shape that is present always has both ends. Curve may still be null. The Feel
    /// overload of CreateFeel calls this one for its nested shape.
    /// </summary>
    private static DynamicShape? CreateFeel(DynamicShapeModel? m) => m is null ? null : new DynamicShape
    {
        From = ParseEnum(m.From, DynamicLevel.MF),
        To = ParseEnum(m.To, DynamicLevel.MF),
        Curve = ParseEnum<DynamicCurve>(m.Curve),
    };

    /// <summary>
    /// Requires a non-null slot string, because it is lower-cased before any comparison.
    /// </summary>
    private static AudioEffectSlot ParseSlot(string value)
    {
        // The switch compares the lower-cased text, so a slot constant matches only when the
        // constant is itself lower case. Both the flanger and phaser constants map to the Phaser
        // slot. Text that matches no constant goes to ParseEnum with the original casing, which
        // matches enum member names case-insensitively and otherwise yields DigitalFx.
        return value.ToLowerInvariant() switch
        {
            Tortarix.EffectSlots.Eq => AudioEffectSlot.Equalizer,
            Tortarix.EffectSlots.Reverb => AudioEffectSlot.Reverb,
            Tortarix.EffectSlots.Delay => AudioEffectSlot.Delay,
            Tortarix.EffectSlots.Flanger => AudioEffectSlot.Phaser,
            Tortarix.EffectSlots.Phaser => AudioEffectSlot.Phaser,
            Tortarix.EffectSlots.Compressor => AudioEffectSlot.Compressor,
            Tortarix.EffectSlots.Vibrato => AudioEffectSlot.Vibrato,
            Tortarix.EffectSlots.DigitalFx => AudioEffectSlot.DigitalFx,
            _ => ParseEnum(value, AudioEffectSlot.DigitalFx),
        };
    }

    /// <summary>
    /// An unknown event type becomes a Sforzando that keeps the original Type text but always uses
    /// the DefaultAccent accent, so one unrecognised event never fails the whole pattern.
    /// </summary>
    private static ArticulationEvent CreateEvent(Event m) => m.Type switch
    {
        Tortarix.ArticulationEventTypes.Sforzando => new ArticulationEvent.Sforzando { Type = m.Type, Offset = m.Offset, Accent = m.Accent ?? Tortarix.ArticulationEventTypes.DefaultAccent },
        Tortarix.ArticulationEventTypes.PedalChange => new ArticulationEvent.PedalChange { Type = m.Type, Offset = m.Offset, Pedal = CreatePedal(m.Pedal) },
        Tortarix.ArticulationEventTypes.DampenStrings => new ArticulationEvent.DampenStrings { Type = m.Type, Offset = m.Offset, Duration = m.Duration ?? 0 },
        _ => new ArticulationEvent.Sforzando { Type = m.Type, Offset = m.Offset, Accent = Tortarix.ArticulationEventTypes.DefaultAccent },
    };

    /// <summary>
    /// A missing feel yields a default ArticulationFeel rather than null, so piano definitions
    /// always have one. Articulation, dynamic and attack character each become null when
    /// unparsable.
    /// </summary>
    private static ArticulationFeel CreateFeel(Feel? m) => m is null ? new ArticulationFeel() : new ArticulationFeel
    {
        Articulation = ParseEnum<ArticulationKind>(m.Articulation),
        Dynamic = ParseEnum<DynamicLevel>(m.Dynamic),
        AttackCharacter = ParseEnum<AttackCharacter>(m.AttackCharacter),
        DynamicShape = CreateFeel(m.DynamicShape),
    };

    /// <summary>
    /// Returns null when the organ expression is absent. Start, End and Curve each become null
    /// independently when their text is empty or unknown.
    /// </summary>
    private static OrganExpression? CreateExpression(CurveSpan? m) => m is null ? null : new OrganExpression
    {
        Start = ParseEnum<DynamicLevel>(m.Start),
        End = ParseEnum<DynamicLevel>(m.End),
        Curve = ParseEnum<DynamicCurve>(m.Curve),
    };

    /// <summary>
    /// Returns null for a missing pedal, both for the pattern-level pedal and for PedalChange
    /// events. Sustain and Soft are copied unchanged.
    /// </summary>
    private static ArticulationPedal? CreatePedal(Pedal? m) => m is null ? null : new ArticulationPedal
    {
        Sustain = m.Sustain,
        Soft = m.Soft,
    };

    /// <summary>
    /// Unlike the pedal, a missing scope becomes a default ArticulationScope, never null. The note
    /// and beat bounds are copied without checking that min ≤ ideal ≤ max.
    /// </summary>
    private static ArticulationScope CreateScope(Scope? m) => m is null ? new ArticulationScope() : new ArticulationScope
    {
        MinNotes = m.MinNotes,
        MaxNotes = m.MaxNotes,
        IdealNotes = m.IdealNotes,
        MinBeats = m.MinBeats,
        MaxBeats = m.MaxBeats,
        IdealBeats = m.IdealBeats,
    };

    /// <summary>
    /// Written as a method group so Select can pass each tonguing string directly. A null entry
    /// also becomes Slur, since TryParse fails on null.
    /// </summary>
    private static WindArticulationType ParseWindTonguing(string value)
        => ParseEnum(value, WindArticulationType.Slur);

    /// <summary>
    /// Falls back to the zero-valued BowStrokeType member, unlike tonguing, which falls back to a
    /// named member.
    /// </summary>
    private static BowStrokeType ParseBowStroke(string value)
        => ParseEnum(value, default(BowStrokeType));

    /// <summary>
    /// Matches member names case-insensitively, so "legato" and "Legato" parse alike. As with
    /// Enum.TryParse generally, a numeric string such as "2" also parses, to that underlying value.
    /// Null, empty or unmatched text returns the given fallback.
    /// </summary>
    private static T ParseEnum<T>(string? value, T fallback) where T : struct, Enum
        => Enum.TryParse(value, ignoreCase: true, out T parsed) ? parsed : fallback;

    /// <summary>
    /// Nullable variant used where a field is optional. Null or empty text short-circuits to null
    /// before TryParse runs, and unmatched text also gives null. The same case-insensitive and
    /// numeric parsing applies.
    /// </summary>
    private static T? ParseEnum<T>(string? value) where T : struct, Enum
        => string.IsNullOrEmpty(value) || !Enum.TryParse(value, ignoreCase: true, out T parsed) ? null : parsed;
}
