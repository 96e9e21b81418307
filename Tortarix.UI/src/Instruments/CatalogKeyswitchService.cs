/*
 * Fills in articulation keyswitch maps for VST3 instruments when a track is given one. Each
 * InstrumentAssignedMessage from the bus leads to a key built from the instrument id and the
 * plugin's current program name. If that key already holds a map with triggers, nothing more
 * happens. Otherwise a definition is taken from the local map service, or else fetched from the
 * catalog service, then converted to audio triggers and stored in the shared Vst3KeyswitchConfig.
 * A map is only stored when the key still has none with triggers at the moment of storing.
 */
using Tortarix.Audio;
using Tortarix.Audio.Vst3;
using Tortarix.Catalog.ArticulationMaps;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments;

internal sealed class CatalogKeyswitchService
{
    private readonly CatalogArticulationMapService _catalogMapService;
    private readonly Vst3KeyswitchConfig _keyswitchConfig;
    private readonly LocalArticulationMapService _localMapService;
    private readonly Vst3InstrumentProvider _vst3Provider;

    public CatalogKeyswitchService(
        AudioService audio,
        CatalogArticulationMapService catalogMapService,
        LocalArticulationMapService localMapService,
        IMessageBus bus)
    {
        _keyswitchConfig = audio.Vst3KeyswitchConfig;
        _vst3Provider = audio.Vst3Provider;
        _catalogMapService = catalogMapService;
        _localMapService = localMapService;

        // Only the track is passed on, and the service starts reacting to assignments as soon as
        // it is constructed.
        bus.Subscribe<InstrumentAssignedMessage>(msg => OnInstrumentAssigned(msg.Track));
    }

    /// <summary>
    /// Entries whose articulation name doesn't parse to an Articulation value, ignoring case, are
    /// skipped. Each remaining entry keeps the first of its triggers that converts, and a later
    /// entry for the same articulation overwrites an earlier one. For example, triggers [unknown
    /// type, keyswitch note 24] give a KeyswitchTrigger on 24.
    /// </summary>
    private static ArticulationMap MapToArticulationMap(CatalogArticulationMapDefinition definition)
    {
        var mappings = new Dictionary<Articulation, ArticulationTrigger>();
        // Stays -1 unless the default articulation parses, has a mapping, and that mapping is a
        // keyswitch; a CC or program-change default still leaves -1.
        var defaultNote = -1;

        foreach (var entry in definition.Entries)
        {
            if (!Enum.TryParse<Articulation>(entry.Articulation, true, out var art)) continue;

            var trigger = entry.Triggers.Select(ToAudioTrigger).FirstOrDefault(t => t != null);
            if (trigger != null)
                mappings[art] = trigger;
        }

        if (Enum.TryParse<Articulation>(definition.DefaultArticulation, true, out var defaultArt)
            && mappings.TryGetValue(defaultArt, out var defaultTrigger)
            && defaultTrigger is KeyswitchTrigger ks)
        {
            defaultNote = ks.Note;
        }

        return new ArticulationMap(mappings, defaultNote);
    }

    /// <summary>
    /// Type is matched without regard to case. An unknown type, or a missing number that the type
    /// requires, gives null so the caller moves on to the next trigger. Channel and lead time are
    /// copied through as they are.
    /// </summary>
    private static ArticulationTrigger? ToAudioTrigger(CatalogMidiTrigger t)
    {
        return t.Type.ToLowerInvariant() switch
        {
            "keyswitch" when t.Note != null => new KeyswitchTrigger(t.Note.Value) { Channel = t.Channel, LeadTimeMs = t.LeadTimeMs },
            "controlchange" when t.Controller != null && t.Value != null => new CcTrigger(t.Controller.Value, t.Value.Value) { Channel = t.Channel, LeadTimeMs = t.LeadTimeMs },
            "programchange" when t.Program != null => new ProgramChangeTrigger(t.Program.Value) { Channel = t.Channel, LeadTimeMs = t.LeadTimeMs },
            _ => null
        };
    }

    private async void OnInstrumentAssigned(Track track)
    {
        if (track.InstrumentId == null || !track.InstrumentId.StartsWith("vst3:", StringComparison.Ordinal))
            return;

        // The program name is only queried for a positive native track id; otherwise null goes
        // into the key.
        var programName = track.NativeTrackId > 0
            ? _vst3Provider.GetCurrentProgramName(track.NativeTrackId)
            : null;
        var compositeKey = Vst3KeyswitchConfig.ComposeKey(track.InstrumentId, programName);

        // Don't overwrite user-configured maps
        if (_keyswitchConfig.GetMap(compositeKey).HasTriggers) return;

        var info = _vst3Provider.GetInfo(track.InstrumentId);
        if (info == null || string.IsNullOrEmpty(info.Uid)) return;

        // A local definition takes precedence; the catalog is only asked when none is found
        // locally.
        var localMap = _localMapService.FindForPlugin(info.Uid, programName);

        try
        {
            // Other assignments and user edits can run while this await is pending, which is why
            // the map is checked again before SetMap.
            var definition = localMap ?? await _catalogMapService.GetByPluginAsync(info.Uid, programName);
            if (definition == null) return;

            var map = MapToArticulationMap(definition);
            // A definition in which no entry produced a trigger is dropped rather than stored as
            // an empty map.
            if (!map.HasTriggers) return;

            // Re-check in case user configured while we were fetching
            if (!_keyswitchConfig.GetMap(compositeKey).HasTriggers)
                _keyswitchConfig.SetMap(compositeKey, map);
        }
        catch (Exception ex)
        {
            // Exceptions from the fetch or the conversion are caught here and logged at debug
            // level so that none escapes the async handler.
            Logger.Debug($"[CatalogKeyswitch] Failed to fetch map for {info.Uid}: {ex.Message}");
        }
    }
}
