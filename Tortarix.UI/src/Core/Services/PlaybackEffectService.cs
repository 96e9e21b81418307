using Tortarix.Audio.Effects;
using Tortarix.Audio.Vst3;
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Playback;

namespace Tortarix.UI.Core.Services;

/// <summary>
/// Carries the effect events of playback to the native host: section effect changes, automation,
/// and per-note effect overrides with their revert when the note ends.
/// </summary>
internal sealed class PlaybackEffectService
{
    private readonly AudioEffectService _effects;
    // The section settings last sent per track and slot; a note's override returns to them.
    private readonly Dictionary<(int TrackId, AudioEffectSlot Slot), AudioEffectSettings> _sectionSettings = [];
    private PlaybackSequencer? _sequencer;

    public PlaybackEffectService(INativeHost host) => _effects = new AudioEffectService(host);

    /// <summary>Takes the sequencer's effect callbacks.</summary>
    public void Attach(PlaybackSequencer sequencer)
    {
        _sequencer = sequencer;
        sequencer.OnSectionEffectChange = ApplySectionEffects;
        sequencer.OnAutomationEvent = _effects.SetParam;
        sequencer.OnNoteEffectApply = ApplyNoteEffects;
        sequencer.OnNoteEffectRevert = RevertNoteEffects;
    }

    private void ApplySectionEffects(int trackId, IReadOnlyList<AudioEffectSettings> effects)
    {
        foreach (var settings in effects)
        {
            _sectionSettings[(trackId, settings.Slot)] = settings;
            _effects.ApplyEffect(trackId, settings.Slot, settings);
        }
    }

    private void ApplyNoteEffects(int trackId, IReadOnlyList<NoteEffectOverride> overrides)
    {
        foreach (var o in overrides)
            _effects.ApplyEffect(trackId, o.Slot, new AudioEffectSettings
            {
                Enabled = o.Enabled,
                Slot = o.Slot,
                Parameters = o.Parameters,
                PresetName = o.PresetName,
            });
    }

    private void RevertNoteEffects(int trackId, IReadOnlyList<AudioEffectSlot> slots)
    {
        // A slot no section effect set returns to the track's own setting, or off (null) without one.
        var track = _sequencer?.Tracks.FirstOrDefault(t => t.NativeTrackId == trackId);
        foreach (var slot in slots)
            _effects.ApplyEffect(trackId, slot,
                _sectionSettings.GetValueOrDefault((trackId, slot)) ?? track?.EffectStore.Get(slot));
    }
}
