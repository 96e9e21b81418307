/*
 * Pushes effect settings to the native host as flat float parameters. A track effect is addressed
 * by its native track id, while the master bus uses separate host calls. ApplySettings writes
 * field 0 (enabled), then field 1 (a preset id found by name), then one value per catalogued macro
 * from field 2 on. Editor reads and writes use the same Encode scheme.
 */
using System.Collections.Generic;
using System.Linq;
using Tortarix.Audio.Vst3;
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Model;

namespace Tortarix.Audio.Effects;

// Applies effect settings to the native engine. Track effects are addressed by the track's
// `NativeTrackId`; master effects go through the master parameter path. Encodes the effect slot
// into the parameter index: paramIndex = (int)slot * 16 + fieldIndex.
public sealed class AudioEffectService
{
    private readonly INativeHost _host;

    public AudioEffectService(INativeHost host) => _host = host;

    // Re-applies every track + pattern slot effect for a placement.
    public void ApplyAllEffects(Track track, PatternPlacement placement)
    {
        // Each settings object supplies its own Slot for addressing.
        foreach (AudioEffectSettings settings in TrackEffectRouter.GetAllEffects(track, placement))
            ApplySettings(master: false, track.NativeTrackId, settings.Slot, settings);
    }

    public void ApplyEffect(int nativeTrackId, AudioEffectSlot slot, AudioEffectSettings settings) =>
        ApplySettings(master: false, nativeTrackId, slot, settings);

    // Routes an effect to the master bus.
    public void ApplyMasterEffect(AudioEffectSlot slot, AudioEffectSettings settings) =>
        ApplySettings(master: true, 0, slot, settings);

    // Re-applies every catalogued effect from the store to the master bus.
    public void ApplyAllMasterEffects(MasterEffectStore store)
    {
        // Iterates the catalog rather than the store, so every catalogued slot is written. A null
        // from store.Get makes ApplySettings switch that effect off.
        foreach (EffectDescriptor d in EffectCatalog.All)
            ApplyMasterEffect(d.Slot, store.Get(d.Slot));
    }

    // --- native-only controls ---

    public void SetCompressorSidechain(int consumerNativeTrackId, int sourceNativeTrackId) =>
        _host.SetSidechainSource(consumerNativeTrackId, sourceNativeTrackId);

    public void SetMasterCompressorSidechain(int sourceNativeTrackId) =>
        _host.SetMasterSidechainSource(sourceNativeTrackId);

    public void TriggerSidekick(int nativeTrackId) => _host.TriggerSidekick(nativeTrackId);

    public void ApplyEffectOrder(int nativeTrackId, List<AudioEffectSlot> order)
    {
        // A null or empty order reaches the host as null; otherwise each slot becomes its enum
        // integer.
        if (order == null || order.Count == 0)
            _host.SetEffectOrder(nativeTrackId, null);
        else
            _host.SetEffectOrder(nativeTrackId, order.Select(s => (int)s).ToArray());
    }

    // --- native per-param access for the editor (normalized 0..1) ---

    public float GetParam(int nativeTrackId, AudioEffectSlot slot, int paramIndex) =>
        _host.GetEffectParam(nativeTrackId, Encode(slot, paramIndex));

    public void SetParam(int nativeTrackId, AudioEffectSlot slot, int paramIndex, float value) =>
        _host.SetEffectParam(nativeTrackId, Encode(slot, paramIndex), value);

    // --- internals ---

    private void ApplySettings(bool master, int nativeTrackId, AudioEffectSlot slot, AudioEffectSettings settings)
    {
        // Without settings only the enable field is cleared, and the preset and macro fields keep
        // their last native values.
        if (settings == null)
        {
            Send(master, nativeTrackId, Encode(slot, 0), 0f);
            return;
        }

        Send(master, nativeTrackId, Encode(slot, 0), settings.Enabled ? 1f : 0f);
        // A missing or unmatched name sends no preset id, leaving the native one as it was, but
        // the macros below are still written.
        if (!string.IsNullOrEmpty(settings.PresetName))
        {
            IReadOnlyList<AudioEffectPresets.PresetInfo> presets = AudioEffectPresets.GetPresets(slot);
            for (int i = 0; i < presets.Count; i++)
            {
                if (presets[i].Name == settings.PresetName) { Send(master, nativeTrackId, Encode(slot, 1), presets[i].NativePresetId); break; }
            }
        }

        // The macro count comes from the catalog, not from the preset's DefaultMacros. A macro key
        // absent from the settings is sent as 0.
        int count = EffectCatalog.Get(slot).Macros.Count;
        for (int i = 0; i < count; i++)
            Send(master, nativeTrackId, Encode(slot, 2 + i), settings.GetParam("Macro" + i, 0f));
    }

    /// <summary>
    /// For master writes nativeTrackId is ignored.
    /// </summary>
    private void Send(bool master, int nativeTrackId, int encoded, float value)
    {
        if (master) _host.SetMasterEffectParam(encoded, value);
        else _host.SetEffectParam(nativeTrackId, encoded, value);
    }

    /// <summary>
    /// Each slot owns a block of 16 indices: 0 enable, 1 preset, 2 to 15 macros, so at most 14
    /// macros fit before reaching the next slot's block. Example: slot value 2, macro 3 gives 2 *
    /// 16 + 2 + 3 = 37.
    /// </summary>
    private static int Encode(AudioEffectSlot slot, int paramIndex) => (int)slot * 16 + paramIndex;
}
