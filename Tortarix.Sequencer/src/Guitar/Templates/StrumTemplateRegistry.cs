/*
 * Indexes rhythm skeletons, voicing profiles and velocity envelopes by Id, seeded from the
 * built-in sets and extendable through Register. StrumTemplateResolver looks templates up here by
 * the ids that a template instance names.
 */
namespace Tortarix.Sequencer.Guitar.Templates;

public sealed class StrumTemplateRegistry
{
    /// <summary>
    /// Ids compare case-insensitively, so ids that differ only in case name the same entry.
    /// </summary>
    private readonly Dictionary<string, VelocityEnvelope> _envelopes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RhythmSkeleton> _rhythms = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, VoicingProfile> _voicings = new(StringComparer.OrdinalIgnoreCase);

    public StrumTemplateRegistry()
    {
        foreach (var rhythm in BuiltInRhythms.All)
        {
            // A repeated Id replaces the earlier entry rather than throwing.
            _rhythms[rhythm.Id] = rhythm;
        }

        foreach (var voicing in BuiltInVoicings.All)
        {
            _voicings[voicing.Id] = voicing;
        }

        foreach (var envelope in BuiltInVelocityEnvelopes.All)
        {
            _envelopes[envelope.Id] = envelope;
        }
    }

    /// <summary>
    /// These are live views of the dictionaries, so templates registered later appear in them.
    /// </summary>
    public IReadOnlyCollection<RhythmSkeleton> Rhythms => _rhythms.Values;
    public IReadOnlyCollection<VoicingProfile> Voicings => _voicings.Values;
    public IReadOnlyCollection<VelocityEnvelope> Envelopes => _envelopes.Values;

    /// <summary>
    /// Throws KeyNotFoundException for unknown ids; the TryGet forms return false instead and leave
    /// the out value null.
    /// </summary>
    public RhythmSkeleton GetRhythm(string id) => _rhythms.TryGetValue(id, out var r) ? r : throw new KeyNotFoundException($"Rhythm '{id}' not in registry");
    public VoicingProfile GetVoicing(string id) => _voicings.TryGetValue(id, out var v) ? v : throw new KeyNotFoundException($"Voicing '{id}' not in registry");
    public VelocityEnvelope GetEnvelope(string id) => _envelopes.TryGetValue(id, out var e) ? e : throw new KeyNotFoundException($"Velocity envelope '{id}' not in registry");

    public bool TryGetRhythm(string id, out RhythmSkeleton rhythm) => _rhythms.TryGetValue(id, out rhythm!);
    public bool TryGetVoicing(string id, out VoicingProfile voicing) => _voicings.TryGetValue(id, out voicing!);
    public bool TryGetEnvelope(string id, out VelocityEnvelope envelope) => _envelopes.TryGetValue(id, out envelope!);

    /// <summary>
    /// Overwrites any existing entry with the same Id, built-ins included.
    /// </summary>
    public void Register(RhythmSkeleton rhythm) => _rhythms[rhythm.Id] = rhythm;
    public void Register(VoicingProfile voicing) => _voicings[voicing.Id] = voicing;
    public void Register(VelocityEnvelope envelope) => _envelopes[envelope.Id] = envelope;
}
