using Tortarix.Sequencer.Midi;

namespace Tortarix.Audio.Sfz;

/// <summary>
/// Bridges SFZ instruments to the domain model: articulations, ranges, controllers, drum
/// mappings and the regions a note resolves to.
/// </summary>
public interface ISfzInstrumentProvider
{
    ArticulationMap GetArticulationMap(string instrumentId);
    (int BendUp, int BendDown) GetBendRange(string instrumentId);
    IReadOnlyList<InstrumentParameter> GetCcParameters(string instrumentId);
    IReadOnlyList<DrumSound> GetDrumMapping(string instrumentId);
    (int Min, int Max)? GetKeyRange(string instrumentId);
    int GetSustainCc(string instrumentId);
    /// <summary>
    /// liveCcState maps CC numbers to current values and may be null, in which case no live
    /// controller state is supplied.
    /// </summary>
    IReadOnlyList<ResolvedRegion> ResolveRegions(string instrumentId, int midiNote, float velocity, IReadOnlyDictionary<int, float>? liveCcState = null);
    IReadOnlyList<ResolvedRegion> ResolveReleaseRegions(string instrumentId, int midiNote, float velocity, IReadOnlyDictionary<int, float>? liveCcState = null);
    void SetKeyswitch(string instrumentId, int keyswitchNote);
}
