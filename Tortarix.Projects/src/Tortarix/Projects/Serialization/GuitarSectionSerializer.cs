/*
 * Converts guitar section patterns to and from their wire data through a matched pair of private
 * mappers. ToDto turns the chord track into ordered chord-event records and recurses into the fill
 * pattern. It adds the strum overrides only when they exist. FromDto rebuilds the same parts in
 * reverse. Both sides hand strum patterns to StrumPatternSerializer. The public Serialize and
 * Deserialize cast their argument, so they throw if given another pattern or data type.
 */
using System.Linq;
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;


namespace Tortarix.Projects.Serialization;

/// <summary>
/// Guitar section serializer — owns the <see cref="GuitarSectionData"/> schema: the
/// chord-event list, the optional strum-pattern overrides (track default +
/// per-bar), plus the optional single fill bar.
/// </summary>
internal sealed class GuitarSectionSerializer : ISectionSerializer
{
    /// <summary>
    /// The registry looks up loading by this tag, so renaming it stops data already saved under
    /// "Guitar" from finding this serializer.
    /// </summary>
    public string Discriminator => "Guitar";
    public Type PatternType => typeof(GuitarSectionPattern);
    public Type DataType => typeof(GuitarSectionData);

    public InstrumentSectionData Serialize(ITrackPattern pattern)
        => ToDto((GuitarSectionPattern)pattern);

    public ITrackPattern Deserialize(InstrumentSectionData data)
        => FromDto((GuitarSectionData)data);

    private static GuitarSectionData ToDto(GuitarSectionPattern gp)
    {
        // Events are taken in order, so the saved list is stable. The root goes out as its integer
        // pitch class and the quality as its enum name.
        var chords = gp.Chords.EventsOrdered().Select(e => new ChordEventDto(
            (int)e.Chord.Root,
            e.Chord.Quality.ToString(),
            e.StartTick,
            e.DurationTicks,
            e.IsSingleNote)).ToList();

        // A fill is itself a guitar pattern, so it round-trips by recursion. FillBar is copied
        // even when there is no fill.
        var dto = new GuitarSectionData
        {
            Name = gp.Name,
            LengthTicks = gp.LengthTicks,
            Chords = chords,
            Fill = gp.Fill is null ? null : ToDto(gp.Fill),
            FillBar = gp.FillBar,
        };

        // The record is immutable, so optional fields are added with 'with' copies. Without an
        // override the field is left unset.
        if (gp.StrumPatternOverride is { } baseStrum)
            dto = dto with { StrumPattern = StrumPatternSerializer.ToDto(baseStrum) };

        // An empty per-bar map is left out instead of being written as an empty dictionary.
        if (gp.PerBarStrumOverrides.Count > 0)
        {
            var byBar = new System.Collections.Generic.Dictionary<int, StrumPatternDto>(gp.PerBarStrumOverrides.Count);
            foreach (var (bar, strum) in gp.PerBarStrumOverrides)
                byBar[bar] = StrumPatternSerializer.ToDto(strum);
            dto = dto with { PerBarStrumOverrides = byBar };
        }

        return dto;
    }

    private static GuitarSectionPattern FromDto(GuitarSectionData gd)
    {
        var gp = new GuitarSectionPattern(gd.Name, gd.LengthTicks);

        // A missing chord list loads as an empty chord track instead of throwing.
        foreach (var c in gd.Chords ?? new List<ChordEventDto>())
        {
            var chord = ChordSerializer.ChordFromDto((PitchClass)c.Root, c.Quality);
            gp.Chords.AddChord(new ChordEvent(chord, c.StartTick, c.DurationTicks, c.IsSingleNote));
        }

        // FillBar is restored only alongside a fill, so a FillBar saved without a fill is dropped.
        if (gd.Fill is not null)
        {
            gp.Fill = FromDto(gd.Fill);
            gp.FillBar = gd.FillBar;
        }

        if (gd.StrumPattern is { } baseStrum)
            gp.StrumPatternOverride = StrumPatternSerializer.FromDto(baseStrum);
        // Entries are written through the indexer, so a repeated bar number keeps the last strum
        // pattern.
        if (gd.PerBarStrumOverrides is { Count: > 0 } bars)
            foreach (var (bar, strumDto) in bars)
                gp.PerBarStrumOverrides[bar] = StrumPatternSerializer.FromDto(strumDto);

        return gp;
    }
}
