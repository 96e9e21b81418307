using Tortarix.Core;
using Tortarix.Genre.Model;
using Tortarix.Generative.Composed;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.UI.Studio.Projects;
using System.Collections.Immutable;

namespace Tortarix.UI.Harmony.Chords;

/// <summary>
/// A section-scoped view over the project's <see cref="HarmonicTimeline"/>: chord queries and
/// edits (added/removed/updated/previewed via <see cref="IMessageBus"/>) work in
/// section-relative ticks, converting at the boundary via <see cref="SectionStartTick"/> so
/// callers never handle song-absolute time. Also owns the key used for generation and
/// suggestions, and tracks the open section through section, track and project-load messages.
/// </summary>
public sealed class HarmonicChordStripService
{
    private readonly IMessageBus _bus;
    private readonly ProjectService _projectService;
    private SectionRegion? _openSection;

    public HarmonicChordStripService(IMessageBus bus, ProjectService projectService)
    {
        _bus = bus;
        _projectService = projectService;

        // A track change carries its section too, so switching tracks can move the
        // section-relative origin used by every section-scoped call.
        bus.Subscribe<SectionChangedMessage>(msg => OpenSection = msg.Section);
        bus.Subscribe<TrackChangedMessage>(msg => OpenSection = msg.Section);
        // An empty project leaves no open section, so section calls fall back to song time with an
        // offset of 0.
        bus.Subscribe<ProjectLoadedMessage>(msg => OpenSection = msg.Project.Structure.Sections.FirstOrDefault());
        bus.Subscribe<SectionListChangedMessage>(_ => SectionsChanged?.Invoke());
    }

    /// <summary>Raised when the open section or the song's section list changes.</summary>
    public event Action? SectionsChanged;

    /// <summary>The song's sections in order, for views of the song's structure.</summary>
    public IReadOnlyList<SectionRegion> Sections => _projectService.Project.Structure.Sections;

    /// <summary>The section the section-scoped calls work in; null when none is open.</summary>
    public SectionRegion? OpenSection
    {
        get => _openSection;
        private set
        {
            _openSection = value;
            SectionsChanged?.Invoke();
        }
    }

    public IReadOnlyList<HarmonicSlot> CurrentProgression => Chords.Slots;

    /// <summary>Key of the song, used to determine chord suggestions.</summary>
    public MusicalKey Key { get; private set; } = MusicalKey.CMajor;

    /// <summary>
    /// The open section's harmonies with start ticks relative to the section (0-based).
    /// The chord panel presents and edits these in section time, matching the melodic editor.
    /// Falls back to the raw song-wide progression when no section is selected.
    /// </summary>
    public IReadOnlyList<HarmonicSlot> SectionProgression
    {
        get
        {
            // Any slot overlapping the section is kept, so a chord starting before the section
            // comes back with a negative start tick, e.g. a slot at 1800 in a section starting at
            // 1920 becomes -120.
            if (_openSection is not { } section) return Chords.Slots;
            long start = SectionStartTick;
            long end = start + section.LengthTicks;
            return [.. Chords.Slots
                .Where(s => s.StartTick < end && s.EndTick > start)
                .Select(s => new HarmonicSlot(s.Chord, s.StartTick - start, s.DurationTicks))];
        }
    }

    /// <summary>The song-wide harmonic timeline for the loaded project.</summary>
    private HarmonicTimeline Chords => _projectService.Project.Chords;

    /// <summary>The open section's offset within the song (0 when no section is selected).</summary>
    private long SectionStartTick =>
        _openSection is { } section ? _projectService.Project.SectionStartTick(section) : 0;

    /// <summary>Active chord at <paramref name="sectionTick"/> within the open section.</summary>
    public Chord? ActiveChordInSectionAt(long sectionTick) =>
        HarmonicSlot.ActiveChordAt(Chords.Slots, sectionTick + SectionStartTick);

    /// <summary>Add a harmony given with a section-relative start tick.</summary>
    public void AddChordInSection(HarmonicSlot slot, int octave = 4) =>
        AddChord(ToSongTime(slot), octave);

    /// <summary>Remove a harmony given with a section-relative start tick.</summary>
    public void RemoveChordInSection(HarmonicSlot slot) =>
        RemoveChord(ToSongTime(slot));

    /// <summary>Replace a harmony given with a section-relative start tick.</summary>
    public void UpdateChordInSection(HarmonicSlot old, HarmonicSlot updated, int octave = 4) =>
        UpdateChord(ToSongTime(old), ToSongTime(updated), octave);

    /// <summary>Add a single chord (strip edit), keeping the list sorted.</summary>
    public void AddChord(HarmonicSlot slot, int octave = 4)
    {
        // Insertion is followed by a sort by start tick; the previewed chord is the one added, not
        // its neighbours.
        Chords.Slots.Add(slot);
        Chords.Slots.Sort((a, b) => a.StartTick.CompareTo(b.StartTick));
        _bus.Publish(new HarmonicProgressionChangedMessage(CurrentProgression));
        _bus.Publish(new PreviewChordMessage(slot.Chord, octave));
    }

    public void Apply(SectionRegion section, MusicalKey key)
    {
        Key = key;
        // Overrides the open section set by messages until the next section, track or project-load
        // message arrives.
        OpenSection = section;

        _bus.Publish(new HarmonicProgressionChangedMessage(CurrentProgression));
    }

    /// <summary>
    /// Section time to song time: a slot at 480 in a section starting at 3840 is stored at 4320.
    /// Only the start shifts; duration is kept.
    /// </summary>
    private HarmonicSlot ToSongTime(HarmonicSlot sectionSlot) =>
        sectionSlot with { StartTick = sectionSlot.StartTick + SectionStartTick };

    /// <summary>
    /// Sets the progression to an explicit chord list, each chord lasting its given number of
    /// ticks, placed one after another from the start of the song.
    /// </summary>
    public void ApplyProgression(IReadOnlyList<(Chord Chord, long Ticks)> chords)
    {
        // Replaces the whole song-wide progression, not just the open section, and lays chords
        // back to back from tick 0.
        Chords.Slots.Clear();
        long cursor = 0;
        foreach ((Chord chord, long ticks) in chords)
        {
            Chords.Slots.Add(new HarmonicSlot(chord, cursor, ticks));
            cursor += ticks;
        }

        _bus.Publish(new HarmonicProgressionChangedMessage(CurrentProgression));
    }

    public void GenerateProgression()
    {
        Project project = _projectService.Project;

        // Sections shorter than one bar still count as one bar, and partial bars are dropped by
        // integer division, so the generated length can differ from the real song length.
        ImmutableArray<FormSection> form = [.. project.Structure.Sections.Select(s =>
            new FormSection { Role = s.Role, Bars = Math.Max(1, (int)(s.LengthTicks / SequencerClock.TicksPerBar)) })];

        // With no sections there is no form to generate from, so the existing progression is left
        // untouched.
        if (form.Length == 0) return;

        long totalTicks = 0;
        foreach (FormSection f in form)
        {
            totalTicks += f.Bars * SequencerClock.TicksPerBar;
        }

        ImmutableArray<HarmonicSlot> generated = new HarmonyGenerator(new HarmonyOptions
        {
            Key = this.Key,
            LengthTicks = totalTicks,
            Genre = project.Genre ?? GenreProfile.Neutral,
            Form = form
        })
        .Generate(Random.Shared);

        // The generated slots replace every chord in the song, including chords outside the open
        // section.
        Chords.Slots.Clear();
        foreach (HarmonicSlot slot in generated)
        {
            Chords.Slots.Add(slot);
        }

        _bus.Publish(new HarmonicProgressionChangedMessage(CurrentProgression));
    }

    public Dictionary<PitchClass, SuggestionRating> GetChordRatings(int? editIndex, long beatTick)
    {
        // Melody notes in the edited bar take priority; chord-to-chord rating is only used when
        // that bar has no melody.
        HashSet<PitchClass> built = CollectMelodyPitchesInBar(beatTick + SectionStartTick);
        if (built.Count > 0)
            return ChordSuggestionEngine.RateFromMelody(Key, built);
        IReadOnlyList<HarmonicSlot> progression = SectionProgression;
        // Without an edit index the chord being rated follows the last chord of the section, as
        // when appending.
        int prevIndex = (editIndex.HasValue ? editIndex.Value - 1 : progression.Count - 1);
        // No previous chord in the section: every diatonic triad root is Good, the tonic among
        // them (the rating scale has no rank above Good to set it apart).
        if (prevIndex < 0)
        {
            Dictionary<PitchClass, SuggestionRating> all = [];
            foreach (var chord in Key.DiatonicTriads)
                all[chord.Root] = SuggestionRating.Good;
            return all;
        }
        return ChordSuggestionEngine.Rate(Key, progression[prevIndex].Chord);
    }

    /// <summary>Remove a single chord (strip edit).</summary>
    public void RemoveChord(HarmonicSlot slot)
    {
        Chords.Slots.Remove(slot);
        _bus.Publish(new HarmonicProgressionChangedMessage(CurrentProgression));
    }

    /// <summary>Replace an existing chord with an updated one, keeping the list sorted.</summary>
    public void UpdateChord(HarmonicSlot old, HarmonicSlot updated, int octave = 4)
    {
        // Slots are found by equality, so a slot not in the timeline (for example one with a stale
        // start tick) is ignored without publishing.
        int idx = Chords.Slots.IndexOf(old);
        if (idx < 0) return;
        Chords.Slots[idx] = updated;
        Chords.Slots.Sort((a, b) => a.StartTick.CompareTo(b.StartTick));
        _bus.Publish(new HarmonicProgressionChangedMessage(CurrentProgression));
        _bus.Publish(new PreviewChordMessage(updated.Chord, octave));
    }

    internal void ApplyFix(ProgressionSuggestion suggestion)
    {
        List<HarmonicSlot> slots = Chords.Slots;
        // Chords are swapped by position from the start of the song; timing is kept, and extra
        // slots or extra suggested chords are left alone.
        for (int i = 0; i < slots.Count && i < suggestion.Chords.Count; i++)
        {
            var old = slots[i];
            slots[i] = new HarmonicSlot(suggestion.Chords[i], old.StartTick, old.DurationTicks);
        }

        _bus.Publish(new HarmonicProgressionChangedMessage(CurrentProgression));
    }

    /// <summary>
    /// Fix suggestions (up to 5) for the current progression in the current key.
    /// </summary>
    internal List<ProgressionSuggestion> GetFixSuggestions()
    {
        List<Chord> chords = [.. CurrentProgression.Select(s => s.Chord)];
        return ProgressionFixer.Suggest(Key, chords, 5);
    }

    private HashSet<PitchClass> CollectMelodyPitchesInBar(long beatTick)
    {
        // Integer division snaps to the bar start, e.g. with 1920 ticks per bar tick 4000 gives
        // bar 3840–5760.
        long barStart = beatTick / SequencerClock.TicksPerBar * SequencerClock.TicksPerBar;
        long barEnd   = barStart + SequencerClock.TicksPerBar;

        HashSet<PitchClass> pitches = [];

        foreach (Track track in _projectService.Project.Tracks)
        {
            if (track.Type != TrackType.Melodic) continue;

            // Only the placement found at the bar start is scanned; notes are compared in
            // pattern-local ticks, hence subtracting the placement start.
            PatternPlacement? placement = track.GetPlacementAt(barStart);
            if (placement?.Pattern is not Pattern pattern) continue;

            long localStart = barStart - placement.StartTick;
            long localEnd   = barEnd   - placement.StartTick;

            foreach (var note in pattern.Events)
            {
                if (note.StartTick >= localStart && note.StartTick < localEnd)
                    pitches.Add(note.Note.Pitch);
            }
        }

        return pitches;
    }
}
