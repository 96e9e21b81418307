/*
 * Binds GuitarTrackConfig to its StrumSettings record, so that ConfigMapper can save and restore
 * guitar track settings under the discriminator Name. FromTrackConfig packs the config into the
 * StrumSettings constructor, and ToTrackConfig reads it back through the StrumSettings accessors.
 * For a round trip to work, the accessor read for each property must correspond to the constructor
 * argument filled from it.
 */
using App.Json;
using App.Migrations;
using Formatting;
using Tortarix;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Guitar;

namespace Model;

internal sealed class GuitarTrackConfigConverter : ITrackConfigBinding
{
    public string Name => StringTable.DecodedString309();

    public Type ItemType => typeof(GuitarTrackConfig);

    public Type ValueType => typeof(StrumSettings);

    public ModelBase FromTrackConfig(ITrackConfig config)
    {
        // The cast assumes the caller dispatched on ItemType, as ConfigMapper does; any other
        // config type throws InvalidCastException.
        var guitarSequencer = (GuitarTrackConfig)config;
        StrumPattern? strum = guitarSequencer.StrumPattern;
        return new StrumSettings(strum is not null ? StrumPatternMapper.ToData(strum) : null, guitarSequencer.PreferredVoicing.ToString(), guitarSequencer.StrumFanOutTicks, guitarSequencer.FretNoiseEnabled, guitarSequencer.OctaveOffset, guitarSequencer.WahEnabled, guitarSequencer.WahTriggers.ToString());
    }

    public ITrackConfig ToTrackConfig(ModelBase dto)
    {
        var fromDto = (StrumSettings)dto;
        // Null or unrecognised text falls back to FullChord for the voicing and Picking for the
        // wah triggers rather than failing.
        VoicingStyle voicing = Enum.TryParse(fromDto.GetTuning(), out VoicingStyle parsedVoicing)
            ? parsedVoicing
            : VoicingStyle.FullChord;
        WahTriggerTechniques wahTriggers = Enum.TryParse(fromDto.GetPickDirection(), out WahTriggerTechniques parsedWah)
            ? parsedWah
            : WahTriggerTechniques.Picking;

        // The strum pattern is optional in both directions: null stays null and is never passed to
        // StrumPatternMapper.
        Group? strumPattern = fromDto.StrumPattern;
        return new GuitarTrackConfig
        {
            StrumPattern = strumPattern is not null ? StrumPatternMapper.ToStrumPattern(strumPattern) : null,
            PreferredVoicing = voicing,
            StrumFanOutTicks = fromDto.GetStringCount(),
            FretNoiseEnabled = fromDto.GetMuted(),
            OctaveOffset = fromDto.GetCapo(),
            WahEnabled = fromDto.GetPalmMuted(),
            WahTriggers = wahTriggers,
        };
    }
}
