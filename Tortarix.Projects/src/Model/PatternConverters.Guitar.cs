/*
 * Converts a guitar section pattern to a SectionGroup and back. Chord events become records
 * carrying the root pitch class, quality name, start, duration and single-note flag. The
 * section-wide and per-bar strum overrides pass through StrumPatternMapper, and a fill section is
 * converted recursively by the same methods.
 */
using App.Json;
using Formatting;
using Tortarix;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

namespace Model;

/// <summary>Converter for <see cref="GuitarSectionPattern"/>.</summary>
internal sealed class GuitarSectionAdapter : ITrackPatternBinding
{
    public string Name => StringTable.DecodedString313();

    public Type ModelType => typeof(GuitarSectionPattern);

    public Type ValueType => typeof(SectionGroup);

    public Node FromTrackPattern(ITrackPattern pattern) => ToDto((GuitarSectionPattern)pattern);

    public ITrackPattern ToTrackPattern(Node dto) => FromDto((SectionGroup)dto);

    private static SectionGroup ToDto(GuitarSectionPattern g)
    {
        // Chords are written in EventsOrdered order. On reading, they are added back one at a time
        // through AddChord.
        var chordsDto = g.Chords.EventsOrdered()
            .Select(c => new NoteEvent2(
                (int)c.Chord.Root,
                c.Chord.Quality.ToString(),
                c.StartTick,
                c.DurationTicks,
                c.IsSingleNote))
            .ToList();

        // This local helper writes a missing section-wide override as null.
        Group? GuitarStrum(StrumPattern? s) => s is null ? null : StrumPatternMapper.ToData(s);

        // Per-bar overrides are keyed by bar number and left null when there are none.
        Dictionary<int, Group>? perBarStrumDto = null;
        if (g.PerBarStrumOverrides.Count > 0)
        {
            perBarStrumDto = new Dictionary<int, Group>(g.PerBarStrumOverrides.Count);
            foreach (var (bar, pattern) in g.PerBarStrumOverrides)
            {
                perBarStrumDto[bar] = StrumPatternMapper.ToData(pattern);
            }
        }

        return new SectionGroup
        {
            Title = g.Name,
            Duration = g.LengthTicks,
            Tracks = chordsDto,
            Parent = g.Fill != null ? ToDto(g.Fill) : null,
            Index = g.FillBar,
            Owner = GuitarStrum(g.StrumPatternOverride),
            Lookup = perBarStrumDto,
        };
    }

    private static GuitarSectionPattern FromDto(SectionGroup dto)
    {
        var p = new GuitarSectionPattern(dto.Title, dto.Duration);

        foreach (var cDto in (dto.Tracks ?? new List<NoteEvent2>()))
        {
            // Each chord is rebuilt from the stored root pitch class and quality name through
            // ChordFactory.
            var chord = ChordFactory.MakeChord((PitchClass)cDto.GetPitch(), cDto.GetLabel());
            p.Chords.AddChord(new ChordEvent(chord, cDto.GetStartTick(), cDto.GetEndTick(), cDto.IsMuted()));
        }

        // FillBar is restored only when a fill exists; otherwise it is left as the constructor set
        // it.
        if (dto.Parent != null)
        {
            p.Fill = FromDto(dto.Parent);
            p.FillBar = dto.Index;
        }

        var strumDto = dto.Owner;
        if (strumDto != null)
        {
            p.StrumPatternOverride = StrumPatternMapper.ToStrumPattern(strumDto);
        }

        var perBarDtoMap = dto.Lookup;
        // Each stored bar entry is written into the pattern's map, replacing any existing entry
        // for that bar.
        if (perBarDtoMap is not null && perBarDtoMap.Count > 0)
        {
            foreach (var (bar, strumDtoEntry) in perBarDtoMap)
            {
                p.PerBarStrumOverrides[bar] = StrumPatternMapper.ToStrumPattern(strumDtoEntry);
            }
        }

        return p;
    }
}
