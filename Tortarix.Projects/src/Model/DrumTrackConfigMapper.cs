/*
 * Maps drum track settings to and from the serializable Arrangement model. FromTrackConfig turns
 * voices, macros and custom lane timings into lists keyed by role name. ToTrackConfig parses those
 * names back into roles, so entries survive the round trip only when their names parse as enum
 * members.
 */
using App.Json;
using App.Migrations;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;

namespace Model;

internal sealed class DrumTrackConfigMapper : ITrackConfigBinding
{
    public string Name => Formatting.StringTable.DecodedString308();

    public Type ItemType => typeof(DrumTrackConfig);

    public Type ValueType => typeof(Arrangement);

    public ModelBase FromTrackConfig(ITrackConfig config)
    {
        DrumTrackConfig drumTrackConfig = (DrumTrackConfig)config;
        // Empty macro and lane-timing dictionaries become null. Lane timings that are not custom
        // are left out, so a dictionary holding only defaults yields an empty list instead of
        // null.
        return new Arrangement((from voice in drumTrackConfig.Voices
                                select new NamedEntry(voice.Role.ToString(), voice.MidiNote, voice.CustomName)).ToList(),
            drumTrackConfig.Macros.Count > 0
                ? (from kvp in drumTrackConfig.Macros
                   select new Span(kvp.Key.ToString(), kvp.Value.Tune, kvp.Value.Length)).ToList()
                : null, drumTrackConfig.SwingRatio, drumTrackConfig.LaneTiming.Count > 0
                ? drumTrackConfig.LaneTiming.Where(kvp => kvp.Value.IsCustom).Select(kvp => new NamedValue(
                    kvp.Key.ToString(), kvp.Value.Length, kvp.Value.Rate.ToString())).ToList()
                : null);
    }

    public ITrackConfig ToTrackConfig(ModelBase model)
    {
        // Throws InvalidCastException for any model that is not an Arrangement.
        Arrangement drumTrackConfig = (Arrangement)model;
        DrumTrackConfig drumTrackConfig2 = new DrumTrackConfig
        {
            SwingRatio = drumTrackConfig.Gain,
        };
        foreach (var item in drumTrackConfig.Voices ?? new List<NamedEntry>())
        {
            // An unknown voice name keeps its note and custom name under the Custom role.
            DrumVoiceRole role = Enum.TryParse<DrumVoiceRole>(item.Name, out var result) ? result : DrumVoiceRole.Custom;
            drumTrackConfig2.Voices.Add(new DrumVoice(role, item.Index, item.CustomName));
        }
        // A null list counts as empty. Labels that do not parse as a role are dropped, and a
        // repeated role keeps its last entry.
        foreach (Span item2 in drumTrackConfig.Macros ?? new List<Span>())
        {
            if (Enum.TryParse<DrumVoiceRole>(item2.Label, out var result2))
            {
                drumTrackConfig2.Macros[result2] = new DrumVoiceMacros
                {
                    Tune = item2.Low,
                    Length = item2.High,
                };
            }
        }
        foreach (NamedValue item3 in drumTrackConfig.LaneTimings ?? new List<NamedValue>())
        {
            if (Enum.TryParse<DrumVoiceRole>(item3.Name, out var result3))
            {
                // An unrecognised rate falls back to sixteenth steps.
                DrumStepRate rate = (Enum.TryParse<DrumStepRate>(item3.Note, out var result4) ? result4 : DrumStepRate.Sixteenth);
                drumTrackConfig2.LaneTiming[result3] = new DrumLaneTiming(item3.Rank, rate);
            }
        }
        return drumTrackConfig2;
    }
}
