using Tortarix.Audio.Effects;
using Tortarix.Catalog.Patterns;
using Tortarix.Core.Effects;
using Tortarix.Projects;
using Tortarix.Projects.Recommendations;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Guitar;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Guitar;

/// <summary>
/// View model for the guitar editor. It owns the live <see cref="GuitarSectionPattern"/> being
/// edited, the section context, the recommendation engine, and the per-track guitar settings.
/// </summary>
internal sealed class GuitarEditorViewModel(
    ProjectService projectService,
    CompositionService compositionService,
    PatternStore patternStore,
    AudioEffectService audioEffectService) : ViewModelBase
{
    /// <summary>Which guitar UI tab is active.</summary>
    public enum Tab { Groove, Fill }

    private readonly RecommendationEngine _recommendationEngine = new();
    private Tab _activeTab;
    private string? _currentInstrumentName;
    private GuitarSectionPattern? _currentPattern;
    private int? _selectedEditBar;

    /// <summary>The pattern of the currently active tab — Groove or Fill.</summary>
    public GuitarSectionPattern? ActivePattern =>
        _activeTab == Tab.Fill && _currentPattern?.Fill is not null
            ? _currentPattern.Fill
            : _currentPattern;

    /// <summary>Which tab is being edited.</summary>
    public Tab ActiveTab
    {
        get => _activeTab;
        private set => Set(ref _activeTab, value);
    }

    /// <summary>Display name of the plugin/instrument loaded on the current track.</summary>
    public string CurrentInstrumentName => _currentInstrumentName ?? "No instrument";

    /// <summary>The section region whose pattern is being edited.</summary>
    public SectionRegion? CurrentSection { get; private set; }

    /// <summary>The track being edited.</summary>
    public Track? CurrentTrack { get; private set; }

    /// <summary>The effective strum pattern — per-bar override, section override, or track default.</summary>
    public StrumPattern EffectiveStrumPattern
    {
        get
        {
            var pattern = _currentPattern;
            if (pattern is not null)
            {
                // Precedence is selected bar's override, then section override, then track config,
                // then the built-in default. With no bar selected, per-bar overrides are ignored
                // here.
                if (_selectedEditBar is int bar && pattern.PerBarStrumOverrides.TryGetValue(bar, out var perBar))
                    return perBar;
            }

            return pattern?.StrumPatternOverride ??
                   CurrentTrack?.GetConfig<GuitarTrackConfig>()?.StrumPattern ??
                   StrumPattern.SimpleFourOnFloor();
        }
    }

    /// <summary>Fret-based noise (fret slides, tap thuds) enabled for this track.</summary>
    public bool FretNoiseEnabled => CurrentTrack?.GetConfig<GuitarTrackConfig>()?.FretNoiseEnabled ?? false;

    /// <summary>Whether the current section has a fill pattern.</summary>
    public bool HasFill => _currentPattern?.Fill is not null;

    /// <summary>Wah effect enabled for this track.</summary>
    public bool WahEnabled => CurrentTrack?.GetConfig<GuitarTrackConfig>()?.WahEnabled ?? false;

    /// <summary>Which playing techniques trigger a wah sweep.</summary>
    public WahTriggerTechniques WahTriggers => CurrentTrack?.GetConfig<GuitarTrackConfig>()?.WahTriggers ?? WahTriggerTechniques.None;

    /// <summary>Octave offset applied to all voiced chords.</summary>
    public int OctaveOffset => CurrentTrack?.GetConfig<GuitarTrackConfig>()?.OctaveOffset ?? 0;

    /// <summary>Resolved bar number (1-based) of the fill, defaulting to the last bar of the section.</summary>
    public int ResolvedFillBar
    {
        get
        {
            // FillBar is stored 1-based with 0 meaning "last bar". Out-of-range values are
            // clamped, so FillBar 9 in a 4-bar section resolves to 4.
            if (_currentPattern is not { } pattern)
                return 1; // Bar 1-based display fallback
            return pattern.FillBar > 0
                ? Math.Clamp(pattern.FillBar, 1, TotalBars)
                : TotalBars;
        }
    }

    /// <summary>Length of the section in ticks.</summary>
    public long SectionLengthTicks { get; private set; }

    /// <summary>Total number of bars in the section.</summary>
    public int TotalBars => SectionLengthTicks <= 0
        ? 1
        : Math.Max(1, (int)(SectionLengthTicks / SequencerClock.TicksPerBar));

    /// <summary>Voicing style preference for this track.</summary>
    public VoicingStyle VoicingStyle => CurrentTrack?.GetConfig<GuitarTrackConfig>()?.PreferredVoicing ?? default;

    /// <summary>
    /// Load the track, section and guitar pattern from the editor context.
    /// </summary>
    public void Apply(Track track, SectionRegion section, EditorContext context)
    {
        // A non-guitar pattern returns before any field changes, so the previously loaded track,
        // section and pattern stay in place.
        if (context.Pattern is not GuitarSectionPattern guitar)
            return;

        CurrentTrack = track;
        CurrentSection = section;
        _currentPattern = guitar;
        // The section's end tick takes precedence over the pattern's own length, so bar counts
        // follow the section even when the stored pattern is shorter or longer.
        var anchor = context.Extent.SectionEndTick ?? guitar.LengthTicks;
        SectionLengthTicks = anchor;

        // The Fill tab is only valid while a fill exists, so switching to a section without one
        // falls back to Groove.
        if (_activeTab == Tab.Fill && guitar.Fill is null)
            ActiveTab = Tab.Groove;

        // Bar indexes belong to the previous section, so the per-bar selection is cleared and
        // edits go to the section-wide override until a bar is picked again.
        _selectedEditBar = null;

        UpdateInstrumentName(track);
        OnPropertyChanged(nameof(SectionLengthTicks));
        OnPropertyChanged(nameof(CurrentSection));
        OnPropertyChanged(nameof(HasFill));
        OnPropertyChanged(nameof(ActivePattern));
        OnPropertyChanged(nameof(FretNoiseEnabled));
        OnPropertyChanged(nameof(WahEnabled));
        OnPropertyChanged(nameof(OctaveOffset));
        OnPropertyChanged(nameof(VoicingStyle));
        OnPropertyChanged(nameof(SelectedEditBar));
        OnPropertyChanged(nameof(BarOverrideFlags));
        OnPropertyChanged(nameof(EffectiveStrumPattern));
    }

    /// <summary>
    /// Selected bar for per-bar strum editing. When null, the section override or
    /// track default applies. When set, <see cref="ApplyStrumPattern"/> and
    /// <see cref="ClearStrumming"/> target the indexed bar.
    /// </summary>
    public int? SelectedEditBar
    {
        get => _selectedEditBar;
        set { if (Set(ref _selectedEditBar, value)) OnPropertyChanged(nameof(EffectiveStrumPattern)); }
    }

    /// <summary>Apply a strum pattern (built-in, user-saved, or recommended). Targets the selected bar when set.</summary>
    public void ApplyStrumPattern(StrumPatternDefinition pattern)
    {
        if (CurrentTrack is null || CurrentSection is null || _currentPattern is null) return;

        var strumPattern = BuildStrumPattern(pattern);
        if (_selectedEditBar is int bar)
        {
            // Writing to the selected bar leaves the section override and other bars untouched.
            _currentPattern.PerBarStrumOverrides[bar] = strumPattern;
        }
        else
        {
            _currentPattern.StrumPatternOverride = strumPattern;
        }

        OnPropertyChanged(nameof(EffectiveStrumPattern));
        OnPropertyChanged(nameof(BarOverrideFlags));
    }

    /// <summary>Clear all strumming for the current section. Targets the selected bar when set.</summary>
    public void ClearStrumming()
    {
        if (CurrentTrack is null || CurrentSection is null || _currentPattern is null) return;

        if (_selectedEditBar is int bar)
        {
            // Clearing stores an explicit empty pattern rather than removing the entry, so the
            // cleared bar or section still overrides the track default. ResetBar is the call that
            // removes a bar override.
            _currentPattern.PerBarStrumOverrides[bar] = StrumPattern.None();
        }
        else
        {
            _currentPattern.StrumPatternOverride = StrumPattern.None();
        }

        OnPropertyChanged(nameof(EffectiveStrumPattern));
        OnPropertyChanged(nameof(BarOverrideFlags));
    }

    /// <summary>Gets the steps for a given bar, resolving per-bar override or section default.</summary>
    public StrumStep[] GetBarSteps(int bar)
    {
        if (_currentPattern is not null &&
            _currentPattern.PerBarStrumOverrides.TryGetValue(bar, out var perBar))
            return (StrumStep[])perBar.Steps.Clone();
        return (StrumStep[])EffectiveStrumPattern.Steps.Clone();
    }

    /// <summary>Sets per-bar steps directly and invalidates the display.</summary>
    public void SetBarSteps(int bar, StrumStep[] steps)
    {
        if (_currentPattern is null)
        {
            Tortarix.Core.Logger.Warn($"[guitar] SetBarSteps bar={bar}: _currentPattern is null — edit dropped");
            return;
        }
        var existing = _currentPattern.PerBarStrumOverrides.TryGetValue(bar, out var prior);
        var barName = existing ? prior!.Name : $"Bar {bar + 1}";
        // An existing bar keeps its name. A new one is labelled 1-based from the 0-based index, so
        // bar 0 becomes "Bar 1". The input array is cloned so later caller edits don't leak in.
        _currentPattern.PerBarStrumOverrides[bar] = new StrumPattern(barName, (StrumStep[])steps.Clone());

        var activeSteps = 0;
        foreach (var s in steps) if (s.Direction != StrumDirection.None) activeSteps++;
        Tortarix.Core.Logger.Debug($"[guitar] SetBarSteps bar={bar} name={barName} pattern={_currentPattern.Name} " +
                          $"hash={_currentPattern.GetHashCode():X} activeSteps={activeSteps} " +
                          $"overrideCount={_currentPattern.PerBarStrumOverrides.Count}");
        OnPropertyChanged(nameof(EffectiveStrumPattern));
        OnPropertyChanged(nameof(BarOverrideFlags));
    }

    /// <summary>Gets the pattern name for a per-bar override, or null if none exists.</summary>
    public string? GetBarStrumName(int bar)
    {
        if (_currentPattern is not null &&
            _currentPattern.PerBarStrumOverrides.TryGetValue(bar, out var perBar))
            return perBar.Name;
        return null;
    }

    /// <summary>Removes the per-bar override for a single bar, restoring section or track default.</summary>
    public void ResetBar(int bar)
    {
        if (_currentPattern is null) return;
        // Notifications fire only when an entry was actually removed.
        if (_currentPattern.PerBarStrumOverrides.Remove(bar))
        {
            OnPropertyChanged(nameof(EffectiveStrumPattern));
            OnPropertyChanged(nameof(BarOverrideFlags));
        }
    }

    /// <summary>
    /// Per-bar override state across the section. Returns one bool per bar (0-based);
    /// true when the pattern's per-bar strum overrides contain an entry for that bar.
    /// Used by the UI to highlight edited cells.
    /// </summary>
    public IReadOnlyList<bool> BarOverrideFlags
    {
        get
        {
            var bars = Math.Max(1, TotalBars);
            var flags = new bool[bars];
            if (_currentPattern is null) return flags;
            foreach (var bar in _currentPattern.PerBarStrumOverrides.Keys)
            {
                // Override keys outside the current bar range are skipped, so a section that got
                // shorter still yields exactly one flag per bar.
                if (bar >= 0 && bar < bars) flags[bar] = true;
            }
            return flags;
        }
    }

    private static StrumPattern BuildStrumPattern(StrumPatternDefinition pattern)
    {
        var steps = new StrumStep[pattern.Steps.Length];
        for (var i = 0; i < pattern.Steps.Length; i++)
        {
            var s = pattern.Steps[i];
            // Parsing ignores case. An unrecognised direction string leaves dir at the enum's
            // default value rather than throwing.
            Enum.TryParse(s.Direction, true, out StrumDirection dir);
            // The mask is narrowed to a byte, so only the low 8 bits are kept.
            steps[i] = new StrumStep(dir, (byte)s.StringMask, (float)s.Velocity)
            {
                Technique  = s.Technique,
                StrumSpeed = s.StrumSpeed,
                Sustain    = s.Sustain,
            };
        }
        return new StrumPattern(pattern.Name, steps);
    }

    /// <summary>Create a fill pattern from the current chords, trimmed to one bar.</summary>
    public void CreateFill()
    {
        if (_currentPattern is null) return;

        // The fill starts as a full copy of the groove, then is cut to one bar. Its own Fill and
        // FillBar are cleared so a fill never nests another fill.
        var fill = (GuitarSectionPattern)_currentPattern.Clone();
        fill.Name = "Fill";
        fill.LengthTicks = SequencerClock.TicksPerBar;
        fill.Fill = null;
        fill.FillBar = 0;

        var barTicks = SequencerClock.TicksPerBar;
        // First pass drops every chord starting at or after the bar end. The list is materialised
        // because RemoveChord changes the collection being enumerated.
        var removed = fill.Chords.Events.Where(e => e.StartTick >= barTicks).ToList();
        foreach (var e in removed)
            fill.Chords.RemoveChord(e);

        // Second pass shortens chords that start inside the bar but run past it. A chord from tick
        // 0 spanning two bars is replaced with one of length TicksPerBar.
        foreach (var e in fill.Chords.Events.ToList())
        {
            if (e.EndTick <= barTicks) continue;
            fill.Chords.RemoveChord(e);
            fill.Chords.AddChord(new ChordEvent(e.Chord, e.StartTick, barTicks - e.StartTick, e.IsSingleNote));
        }
        fill.Chords.LengthTicks = barTicks;

        _currentPattern.Fill = fill;
        // A new fill lands on the default last bar, whatever bar the previous fill used.
        _currentPattern.FillBar = 0;
        ActiveTab = Tab.Fill;
        OnPropertyChanged(nameof(HasFill));
        OnPropertyChanged(nameof(ActivePattern));
    }

    /// <summary>Decrement the fill bar, wrapping within the section.</summary>
    public void DecrementFillBar()
    {
        if (_currentPattern is null) return;
        var current = ResolvedFillBar;     // 1-based display value
        // With 4 bars: 1 wraps to 4, stored as 0 for "last bar"; 4 gives 3, stored as 3.
        var next = current == 1 ? TotalBars : current - 1;
        _currentPattern.FillBar = next >= TotalBars ? 0 : next;
        OnPropertyChanged(nameof(ResolvedFillBar));
    }

    /// <summary>
    /// Context for the hosting control's recommendation panel: the recommendation engine
    /// plus the section context and last chord at that tick. Null when nothing is loaded.
    /// </summary>
    public (RecommendationEngine Engine, RecommendationContext Context, Chord? LastChord)? GetOverlayContext(long atTick)
    {
        if (CurrentSection is null || CurrentTrack is null || _currentPattern is null)
            return null;

        // The recommendation context is built from the chord at or before the tick, matching
        // GetRecommendations.
        var lastChord = FindChordAt(atTick);
        var key = projectService.Project.Key;
        var context = new RecommendationContext
        {
            Key = key,
            Track = CurrentTrack,
            Role = CurrentSection.Role,
            TrackPattern = _currentPattern,
            LastChord = lastChord,
            ChordComplexity = projectService.Project.ChordComplexity,
        };
        return (_recommendationEngine, context, lastChord);
    }

    /// <summary>Recommend chords to follow <paramref name="atTick"/>.</summary>
    public List<ChordRecommendation> GetRecommendations(long atTick)
    {
        if (CurrentSection is null || CurrentTrack is null || _currentPattern is null)
            return [];

        var lastChord = FindChordAt(atTick);
        var key = projectService.Project.Key;
        var context = new RecommendationContext
        {
            Key = key,
            Track = CurrentTrack,
            Role = CurrentSection.Role,
            TrackPattern = _currentPattern,
            LastChord = lastChord,
            ChordComplexity = projectService.Project.ChordComplexity,
        };
        return _recommendationEngine.RecommendChords(context, InstrumentTraits.Guitar);
    }

    /// <summary>Returns all available strum patterns: user-saved + built-in + catalog.</summary>
    public IReadOnlyList<StrumPatternDefinition> GetStrumPatterns()
    {
        // Saved user patterns come first, then any built-ins NOT in the catalog,
        // then the catalog entries.
        var catalog = patternStore.LoadStrumPatterns();
        // Catalog names are matched ignoring case, so a built-in hides behind a catalog entry
        // differing only in case. User patterns are added without this filtering.
        var catalogNames = catalog.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missingBuiltIns = StrumPattern.BuiltIns()
            .Where(p => !catalogNames.Contains(p.Name))
            .Select(BuiltInToDefinition);

        var user = UserStrumPatternStore.All.Select(UserToDefinition);
        var list = new List<StrumPatternDefinition>();
        list.AddRange(user);
        list.AddRange(missingBuiltIns);
        list.AddRange(catalog);
        return list;
    }

    /// <summary>Increment the fill bar, wrapping within the section.</summary>
    public void IncrementFillBar()
    {
        if (_currentPattern is null) return;
        var current = ResolvedFillBar;
        // Wraps past the last bar back to 1. With 4 bars: 3 gives 4, stored as 0; 4 gives 1,
        // stored as 1. The last bar is always stored as 0, matching the default.
        var next = current % TotalBars + 1;
        _currentPattern.FillBar = next >= TotalBars
            ? 0                            // default = last bar
            : next;
        OnPropertyChanged(nameof(ResolvedFillBar));
    }

    /// <summary>Refresh the instrument name from the current track.</summary>
    public void RefreshInstrumentName()
    {
        if (CurrentTrack is not null)
            UpdateInstrumentName(CurrentTrack);
    }

    /// <summary>Remove the fill from the current pattern.</summary>
    public void RemoveFill()
    {
        if (_currentPattern is null) return;
        _currentPattern.Fill = null;
        ActiveTab = Tab.Groove;
        OnPropertyChanged(nameof(HasFill));
        OnPropertyChanged(nameof(ActivePattern));
    }

    /// <summary>
    /// Resolve the current section's guitar pattern for in-place editing.
    /// Returns null when no guitar is active.
    /// </summary>
    public async Task<GuitarSectionPattern?> ResolveForEditing()
    {
        if (CurrentSection is null || CurrentTrack is null)
            return null;

        var pattern = await compositionService.ResolveForEditing(CurrentSection, CurrentTrack);
        if (pattern is GuitarSectionPattern guitar)
        {
            // Later edits in this view model go to the resolved instance instead of the one passed
            // to Apply.
            _currentPattern = guitar;
            return guitar;
        }
        return null;
    }

    /// <summary>Set fret noise enabled for the current track.</summary>
    public void SetFretNoiseEnabled(bool enabled)
    {
        if (CurrentTrack is null) return;
        var config = CurrentTrack.GetConfig<GuitarTrackConfig>();
        // The guitar config is created on first write, so setters work on tracks that never had
        // one. The getters read missing config as their defaults.
        if (config is null)
        {
            config = new GuitarTrackConfig();
            CurrentTrack.SetConfig(config);
        }
        config.FretNoiseEnabled = enabled;
        OnPropertyChanged(nameof(FretNoiseEnabled));
    }

    /// <summary>Set wah effect enabled for the current track.</summary>
    public void SetWahEnabled(bool enabled)
    {
        if (CurrentTrack is null) return;
        var config = CurrentTrack.GetConfig<GuitarTrackConfig>();
        if (config is null)
        {
            config = new GuitarTrackConfig();
            CurrentTrack.SetConfig(config);
        }
        config.WahEnabled = enabled;

        var nativeTrackId = CurrentTrack.NativeTrackId;
        if (enabled)
        {
            // Enabling writes effect parameters 0 and 1. Disabling writes only parameter 0, so
            // parameter 1 keeps whatever value it had.
            audioEffectService.SetParam(nativeTrackId, AudioEffectSlot.Wah, 0, 1.0f);
            audioEffectService.SetParam(nativeTrackId, AudioEffectSlot.Wah, 1, 0.0f);
        }
        else
        {
            audioEffectService.SetParam(nativeTrackId, AudioEffectSlot.Wah, 0, 0.0f);
        }

        OnPropertyChanged(nameof(WahEnabled));
    }

    /// <summary>Toggle a wah trigger bit for the current track.</summary>
    public void ToggleWahTrigger(WahTriggerTechniques bit)
    {
        if (CurrentTrack is null) return;
        var config = CurrentTrack.GetConfig<GuitarTrackConfig>();
        if (config is null)
        {
            config = new GuitarTrackConfig();
            CurrentTrack.SetConfig(config);
        }
        // XOR flips only the given bit, so calling twice with the same bit restores the previous
        // triggers.
        config.WahTriggers ^= bit;
        OnPropertyChanged(nameof(WahTriggers));
    }

    /// <summary>Set octave offset for the current track.</summary>
    public void SetOctaveOffset(int offset)
    {
        if (CurrentTrack is null) return;
        var config = CurrentTrack.GetConfig<GuitarTrackConfig>();
        if (config is null)
        {
            config = new GuitarTrackConfig();
            CurrentTrack.SetConfig(config);
        }
        // The offset is clamped to -3..3, so 5 is stored as 3.
        config.OctaveOffset = Math.Clamp(offset, -3, 3);
        OnPropertyChanged(nameof(OctaveOffset));
    }

    /// <summary>Set voicing style preference for the current track.</summary>
    public void SetVoicingStyle(VoicingStyle style)
    {
        if (CurrentTrack is null) return;
        var config = CurrentTrack.GetConfig<GuitarTrackConfig>();
        if (config is null)
        {
            config = new GuitarTrackConfig();
            CurrentTrack.SetConfig(config);
        }
        config.PreferredVoicing = style;
        OnPropertyChanged(nameof(VoicingStyle));
    }

    /// <summary>Switch between Groove and Fill tabs.</summary>
    public void SwitchTab(Tab tab)
    {
        if (_currentPattern is null) return;
        // Requests for the Fill tab are ignored while no fill exists.
        if (tab == Tab.Fill && _currentPattern.Fill is null) return;
        ActiveTab = tab;
        OnPropertyChanged(nameof(ActivePattern));
    }

    private static StrumPatternDefinition BuiltInToDefinition(StrumPattern pattern) =>
        new()
        {
            Id = $"builtin-{pattern.Name.ToLowerInvariant().Replace(" ", "-").Replace("+", "").Replace("/", "")}",
            Name = pattern.Name,
            Description = pattern.Description,
            StepsPerBar = pattern.StepCount,
            Steps = [..pattern.Steps.Select(s => new StrumStepDefinition(
                s.Direction.ToString(),
                s.StringMask,
                s.Velocity,
                s.Technique,
                s.StrumSpeed))]
        };

    private static StrumPatternDefinition UserToDefinition(UserStrumPattern pattern) =>
        new()
        {
            Id = pattern.Id,
            Name = pattern.Name,
            StepsPerBar = pattern.Steps.Length,
            Steps = [..pattern.Steps.Select(s => new StrumStepDefinition(
                s.Direction.ToString(),
                s.StringMask,
                s.Velocity,
                s.Technique,
                s.StrumSpeed,
                s.Sustain))]
        };

    /// <summary>Project tempo in BPM, for drawing beat gridlines across the section.</summary>
    public double Bpm => projectService.Project.Bpm;

    /// <summary>
    /// The chord playing during the given 0-based bar, or null when no chord event covers it.
    /// </summary>
    public Chord? GetChordForBar(int bar) =>
        FindChordAt((long)bar * SequencerClock.TicksPerBar);

    private Chord? FindChordAt(long tick)
    {
        if (_currentPattern is null) return null;
        // Chord covering the tick — return it directly.
        foreach (var ev in _currentPattern.Chords.EventsOrdered())
        {
            if (tick >= ev.StartTick && tick < ev.EndTick)
                return ev.Chord;
        }
        // Between chord onsets, or gaps/rests left by an imported progression —
        // hold the most recent chord rather than returning null.
        Chord? last = null;
        // Falls back to the last chord that started before the tick. The break relies on
        // EventsOrdered being sorted by start. A tick before the first chord still returns null.
        foreach (var ev in _currentPattern.Chords.EventsOrdered())
        {
            if (ev.StartTick > tick) break;
            last = ev.Chord;
        }
        return last;
    }

    private void UpdateInstrumentName(Track track)
    {
        var name = track.PluginName;
        // A change notification is raised only when the plugin name actually differs.
        if (Set(ref _currentInstrumentName, name))
            OnPropertyChanged(nameof(CurrentInstrumentName));
    }
}
