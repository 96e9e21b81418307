/*
 * Maps each articulation to the trigger that selects it (a keyswitch note, a controller value or a
 * program change) and answers lookups against that table. The first constructor wraps plain note
 * numbers as KeyswitchTrigger records, and the second keeps the passed dictionary itself.
 * Keyswitch queries look only at KeyswitchTrigger entries, so articulations mapped to other
 * triggers count as supported but never yield a note.
 */
using Tortarix.Sequencer.Midi;

namespace Tortarix.Audio;

public sealed class ArticulationMap
{
    private readonly Dictionary<Articulation,ArticulationTrigger> _triggers;

    public ArticulationMap(
        Dictionary<Articulation,int> keyswitches,
        int defaultKeyswitch)
    {
        _triggers = keyswitches.ToDictionary(
            kv => kv.Key,
            kv => (ArticulationTrigger)new KeyswitchTrigger(kv.Value));
        DefaultKeyswitch = defaultKeyswitch;
    }

    public ArticulationMap(
        Dictionary<Articulation,ArticulationTrigger> triggers,
        int defaultKeyswitch)
    {
        _triggers = triggers;
        DefaultKeyswitch = defaultKeyswitch;
    }

    /// <summary>
    /// Holds no triggers and a default of -1, so GetKeyswitch returns -1 for every articulation.
    /// </summary>
    public static readonly ArticulationMap None
        = new(new Dictionary<Articulation,ArticulationTrigger>(), -1);

    public int DefaultKeyswitch { get; }

    public bool HasKeyswitches => _triggers.Values.Any(t => t is KeyswitchTrigger);
    public bool HasTriggers => _triggers.Count > 0;

    public IReadOnlyDictionary<Articulation,int> Mappings
        => _triggers.Where(kv => kv.Value is KeyswitchTrigger)
            .ToDictionary(kv => kv.Key, kv => ((KeyswitchTrigger)kv.Value).Note);
    public IReadOnlyDictionary<Articulation,ArticulationTrigger> Triggers => _triggers;

    public IReadOnlySet<Articulation> SupportedArticulations
        => new HashSet<Articulation>(_triggers.Keys);

    /// <summary>
    /// Returns DefaultKeyswitch both for an unmapped articulation and for one mapped to a
    /// non-keyswitch trigger.
    /// </summary>
    public int GetKeyswitch(Articulation articulation)
        => _triggers.TryGetValue(articulation, out var trigger) && trigger is KeyswitchTrigger ks
            ? ks.Note
            : DefaultKeyswitch;

    public ArticulationTrigger? GetTrigger(Articulation articulation)
        => _triggers.GetValueOrDefault(articulation);

    public bool Supports(Articulation articulation)
        => _triggers.ContainsKey(articulation);
}
