using Tortarix.Core.Effects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.Genre.Model;

namespace Tortarix.Projects;

/// <summary>
/// The unit that owns a song: the tempo, key, chord timeline, tracks and their placed
/// patterns, and the section structure.
///
/// <para>Section boundaries line up across everything that is positional, including the
/// pattern placements in <see cref="Tortarix.Sequencer.Model.Track.Placements"/>, which
/// is why the overlay is shared rather than each timeline owning its own copy.</para>
/// </summary>
public sealed class Project
{
    /// <summary>
    /// Stays null until Properties is first read, so PropertiesOrNull can tell a project that never
    /// used extension data.
    /// </summary>
    private ProjectPropertyBag? _properties;

    /// <summary>Tempo, in beats per minute.</summary>
    public double Bpm { get; set; } = 120.0;
    public ChordComplexity ChordComplexity { get; set; }

    /// <summary>The song's chord progression.</summary>
    public HarmonicTimeline Chords { get; } = new();

    /// <summary>Names of the song-wide effects that are enabled.</summary>
    public List<string> EnabledEffects { get; } = new();

    /// <summary>The song's genre profile.</summary>
    public GenreProfile Genre { get; set; }
    public MusicalKey Key { get; set; } = MusicalKey.CMajor;

    /// <summary>The project's master effects.</summary>
    public MasterEffectStore MasterEffects { get; } = new();

    /// <summary>The project's name.</summary>
    public string Name { get; set; } = "untitled";

    /// <summary>Number given to the next new track.</summary>
    public int NextTrackNumber { get; set; } = 2;

    /// <summary>
    /// Project-level extension data that is tool-specific, mutable, and typed at
    /// the access site. Application code owns key names; the model can round-trip
    /// ordinary values without growing this object's fixed surface.
    /// </summary>
    public ProjectPropertyBag Properties => _properties ??= new();

    /// <summary>Existing project properties without allocating an empty bag for callers
    /// that are only asking whether state is present.</summary>
    public ProjectPropertyBag? PropertiesOrNull => _properties;

    /// <summary>The song's section structure.</summary>
    public SongStructureOverlay Structure { get; } = new();

    /// <summary>Total song length: the later of the tracks' ends and the overlay's end.</summary>
    public long TotalLengthTicks
    {
        get
        {
            // Assumes each track's placements are ordered by start, so the last one ends latest;
            // only the last placement is checked.
            long tracksEnd = 0;
            foreach (var track in Tracks)
            {
                var placements = track.Placements;
                if (placements.Count > 0)
                {
                    var last = placements[placements.Count - 1];
                    if (last.EndTick > tracksEnd)
                        tracksEnd = last.EndTick;
                }
            }
            // A song can run past its sections when a placement ends beyond them, or past its
            // placements when sections outlast them.
            return Math.Max(tracksEnd, Structure.TotalLengthTicks);
        }
    }

    /// <summary>The song's tracks.</summary>
    public List<Track> Tracks { get; } = new();

    /// <summary>
    /// The flat tick plan of the project's section structure — each region's id,
    /// start tick and length, in overlay order.
    /// </summary>
    public List<SectionLayout> BuildSectionLayout()
    {
        var layout = new List<SectionLayout>(Structure.Sections.Count);
        // Starts run in overlay order, e.g. sections of 4 and 8 bars start at 0 and 4 ×
        // TicksPerBar.
        long tick = 0;
        foreach (var region in Structure.Sections)
        {
            layout.Add(new SectionLayout(region.Id, tick, region.LengthTicks));
            tick += region.LengthTicks;
        }
        return layout;
    }

    /// <summary>
    /// Returns the pattern the track has placed at the section's start, CREATING a
    /// fresh one when the track has no instance placed there yet. A layer track
    /// (see <see cref="LayerDerivation"/>) resolves to its source track first.
    /// </summary>
    public ITrackPattern GetOrCreateData(SectionRegion section, Track track)
    {
        // A layer track holds no patterns of its own, so it reads and writes its source's
        // placements; if the source id matches no track, the layer track is used as is.
        if (track.Derivation is LayerDerivation layer)
        {
            var source = Tracks.FirstOrDefault(candidate => candidate.Id == layer.SourceTrackId);
            if (source is not null)
                track = source;
        }

        // A section missing from the overlay resolves to tick 0, so lookup and creation then
        // happen at the song start.
        long regionStart = Structure.SectionStartTick(section);
        // Matches any placement covering the start tick, so a pattern placed earlier that runs
        // into this section is returned rather than replaced.
        if (track.GetPlacementAt(regionStart) is { } existing)
            return existing.Pattern;

        // The fresh pattern is sized to the section and named after the section and the track.
        var data = TrackPatternFactory.CreateFresh(
            track, section.Name + " — " + track.Name, section.LengthTicks);
        // Placing it here means the next call for the same section and track finds it and creates
        // nothing.
        track.AddPlacement(new PatternPlacement(data, regionStart));
        return data;
    }

    public long SectionStartTick(SectionRegion section) => Structure.SectionStartTick(section);
}

/// <summary>
/// A tool-specific project extension key. The value type is advisory: some project
/// properties are simple scalar values and others can name a larger typed object.
/// </summary>
public sealed class ProjectPropertyKey<T>
{
    public ProjectPropertyKey(string name) => Name = name;

    public string Name { get; }

    public override string ToString() => Name;
}

/// <summary>Well-known project extension keys.</summary>
public static class ProjectProperties
{
    /// <summary>
    /// The key name is what persistence sees, so renaming it orphans values stored under the old
    /// name.
    /// </summary>
    public static readonly ProjectPropertyKey<int> ArrangementSeed = new("arrangement.seed");
}

/// <summary>
/// Typed extension bag on a Project. This is intentionally small: deterministic
/// read/write/remove and enough introspection for persistence, but no domain logic.
/// </summary>
public sealed class ProjectPropertyBag
{
    /// <summary>
    /// Keys compare by reference, as ProjectPropertyKey does not override equality; two keys made
    /// with the same name are distinct entries.
    /// </summary>
    private readonly Dictionary<object, object> _values = new();

    public bool IsEmpty => _values.Count == 0;
    public int Count => _values.Count;
    public IEnumerable<KeyValuePair<object, object>> Entries => _values;

    public void Clear() => _values.Clear();

    /// <summary>
    /// Throws InvalidCastException when the stored value is not a T, even though a default is
    /// given.
    /// </summary>
    public T? Get<T>(ProjectPropertyKey<T> key, T? defaultValue = default)
        => _values.TryGetValue(key, out var value) ? (T?)value : defaultValue;

    public bool Has<T>(ProjectPropertyKey<T> key) => _values.ContainsKey(key);

    public void Remove<T>(ProjectPropertyKey<T> key) => _values.Remove(key);

    /// <summary>
    /// Replaces any earlier value for the key; a null value is stored, so Has then returns true.
    /// </summary>
    public void Set<T>(ProjectPropertyKey<T> key, T value) => _values[key] = value!;

    public bool TryGet<T>(ProjectPropertyKey<T> key, out T value)
    {
        if (_values.TryGetValue(key, out var raw))
        {
            // Casts without checking, so a value of another type throws rather than returning
            // false.
            value = (T)raw;
            return true;
        }

        // A missing key yields default(T), which for value types is indistinguishable from a
        // stored zero.
        value = default!;
        return false;
    }
}

/// <summary>
/// The song's section overlay: an ORDERED list of section regions (a count of bars
/// each), shared across every timeline so that things that are positionally supposed
/// to coincide share the same boundaries.
/// </summary>
public sealed class SongStructureOverlay
{
    /// <summary>Whether sections are enabled. On by default.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The section regions, in song order.</summary>
    public List<SectionRegion> Sections { get; } = [];

    /// <summary>Total song length: sum of the regions' lengths.</summary>
    public long TotalLengthTicks => Sections.Sum(c => c.LengthTicks);

    /// <summary>The region covering <paramref name="tick"/>, or null past the end.</summary>
    public SectionRegion? SectionAt(long tick)
    {
        // Regions are half-open: a tick equal to a region's end belongs to the next region.
        long start = 0;
        foreach (var region in Sections)
        {
            if (tick >= start && tick < start + region.LengthTicks) return region;
            start += region.LengthTicks;
        }
        return null;
    }

    /// <summary>The tick at which the given region starts (0 for the first region).</summary>
    public long SectionStartTick(SectionRegion section)
    {
        long start = 0;
        foreach (var region in Sections)
        {
            // Compares by reference, so only the instance held in Sections matches; an
            // equal-looking copy falls through to 0.
            if (region == section) return start;
            start += region.LengthTicks;
        }
        // Returns 0 for a region not in the list, the same as for the first region.
        return 0;
    }
}

/// <summary>
/// One section of the song: a named, bar-counted region with a
/// <see cref="SectionRole"/> and a stable <see cref="Id"/>.
/// </summary>
public sealed class SectionRegion(string name, SectionRole role, int lengthBars)
{
    /// <summary>
    /// A new id on every construction unless one is supplied through the initializer.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public int LengthBars { get; set; } = lengthBars;
    /// <summary>The section's length in ticks, derived from its bar count.</summary>
    public long LengthTicks => LengthBars * SequencerClock.TicksPerBar;
    public string Name { get; set; } = name;
    public SectionRole Role { get; set; } = role;
}
