using Tortarix.Core.Effects;
using Tortarix.Sequencer.Articulation;
using Tortarix.Sequencer.Midi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tortarix.Sequencer.Model;

public sealed class Track(string name)
{
    private readonly List<PatternPlacement> _placements = new();

    private ITrackConfig? _config;
    private TrackPropertyBag? _properties;

    public bool AutoEffectOrder { get; set; } = true;

    /// <summary>
    /// Track-level sideband CC overrides. Keys are MIDI CC numbers (7, 10, 11, 91, 93, ...).
    /// Cleared at export start, populated by per-import scans (e.g. PowerTab Volume/Pan blobs).
    /// </summary>
    public CcOverrideSet CcOverrides { get; } = new();

    public TrackEffectStore EffectStore { get; } = new();

    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>The lead/root voice for this track's instrument. Transposes inherit to overlays.</summary>
    public int Octave { get; set; } = 4;

    public float Volume { get; set; } = 1f;

    /// <summary>
    /// Optional per-track articulation profile — describes legato-vs-detache style decisions for
    /// this specific instrument/style. When null, AppServices.ArticulationFinalizer falls back
    /// to a global DefaultArticulationProfile.
    /// </summary>
    public IArticulationProfile? ArticulationProfile { get; set; }

    public Midi.Articulation? DefaultArticulation { get; set; }

    public List<AudioEffectSlot>? EffectOrder { get; set; }

    /// <summary>Optional General MIDI 1.0 bank-0 program override.</summary>
    public int? GeneralMidiProgram { get; init; }

    /// <summary>
    /// For ghost-note guitar tracks (<see cref="TrackType.Ghost"/>): source track id (Guitar);
    /// ghost layout is selected by <see cref="Derivation"/> in apps.
    /// </summary>
    public string? GhostNoteSourceTrackId { get; set; }

    /// <summary>
    /// Optional structural provenance from core tooling. Valid pairings: <see cref="TrackType.Generated"/>
    /// with <see cref="LayerDerivation"/>; <see cref="TrackType.Drums"/> with <see cref="DrumPieceDerivation"/>.
    /// </summary>
    public TrackDerivation? Derivation { get; set; }

    /// <summary>
    /// Generated tracks are derived from another track, so they are flagged read-only.
    /// </summary>
    public bool IsReadOnly => Type == TrackType.Generated;

    /// <summary>Short instrument identifier (e.g. "acoustic", "nylon", "metal") or null.</summary>
    public string? InstrumentId { get; set; }

    public bool Muted { get; set; }

    public string Name { get; set; } = name;

    /// <summary>Lazily materialized; empty bags are semantically identical to a track with no properties.</summary>
    public TrackPropertyBag Properties => _properties ??= new TrackPropertyBag();

    public TrackPropertyBag? PropertiesOrNull => _properties;

    public int NativeTrackId { get; set; }

    public IReadOnlyList<PatternPlacement> Placements => _placements;

    /// <summary>VST3 plugin display name, or null for built-in synth.</summary>
    public string? PluginName { get; set; }

    /// <summary>Base64-encoded VST3 plugin state blob. Captured automatically on project save.</summary>
    public byte[]? PluginState { get; set; }

    public bool Solo { get; set; }

    public TrackType Type { get; set; }

    /// <summary>-1f = hard left, 0 = center, 1f = hard right.</summary>
    public float Pan { get; set; }

    public void AddPlacement(PatternPlacement placement)
    {
        // Inserts before the first placement starting later, so the list stays sorted by start
        // tick and ties keep insertion order.
        var idx = _placements.FindIndex(p => p.StartTick > placement.StartTick);
        if (idx < 0) _placements.Add(placement);
        else _placements.Insert(idx, placement);
    }

    public static float DefaultVolume(TrackType type) => type switch
    {
        TrackType.Guitar => 0.7f,
        TrackType.Drums => 0.85f,
        TrackType.BowedStrings => 0.9f,
        TrackType.Wind => 0.9f,
        _ => 0.8f
    };

    public ITrackConfig? Config => _config;

    /// <summary>
    /// Returns null both when no config is set and when the config is of another type.
    /// </summary>
    public T? GetConfig<T>() where T : class, ITrackConfig => _config as T;

    /// <summary>
    /// The first match wins when placements overlap; EndTick is exclusive.
    /// </summary>
    public PatternPlacement? GetPlacementAt(long tick)
        => _placements.FirstOrDefault(p => tick >= p.StartTick && tick < p.EndTick);

    public PatternPlacement? GetPlacementById(string id)
        => _placements.FirstOrDefault(p => p.Id == id);

    public bool RemovePlacement(PatternPlacement placement) => _placements.Remove(placement);

    public void ClearPlacements() => _placements.Clear();

    public void SetConfig(ITrackConfig config) => _config = config;
}
