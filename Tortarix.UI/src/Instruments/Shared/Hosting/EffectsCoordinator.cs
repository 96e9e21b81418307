using Tortarix.Audio.Effects;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Projects;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// Keeps the host's effects in step with the selection. On every track or section switch it
/// applies the selected track's effect chain, with the section's own settings overriding the
/// track's slot by slot, to the audio host (slots neither sets are switched off), so auditioned
/// notes sound as they will play. It also serves the melodic editors' LIVE toggle: on, the
/// edited pattern is humanised for the instrument's family and the genre's amount; off, the
/// humanisation is cleared; the toggle shows whether the pattern carries it.
/// </summary>
internal sealed class EffectsCoordinator
{
    private const string HumanizeSource = "humanize";

    private readonly ProjectService _projects;
    private readonly CompositionService _composition;
    private readonly NoteEffectService _noteEffects;
    private readonly IInstrumentLibrary _library;
    private readonly EditorHost _host;

    public EffectsCoordinator(
        ProjectService projects,
        CompositionService composition,
        NoteEffectService noteEffects,
        IInstrumentLibrary library,
        EditorHost host,
        IMessageBus bus)
    {
        _projects = projects;
        _composition = composition;
        _noteEffects = noteEffects;
        _library = library;
        _host = host;
        bus.Subscribe<TrackChangedMessage>(msg => ApplyTrackEffects(msg.Track, msg.Section));
        bus.Subscribe<SectionChangedMessage>(msg => ApplyTrackEffects(msg.Track, msg.Section));
    }

    /// <summary>The melodic editor the binder has bound; its LIVE toggle reports here.</summary>
    public IMelodicEditor? Editor { get; set; }

    public void OnEffectsToggled(bool on)
    {
        var track = _composition.CurrentTrack;
        if (track is null || track.IsReadOnly || EditedPattern() is not { } pattern)
        {
            SyncToggle();
            return;
        }

        if (on)
            _noteEffects.HumanizeAll(pattern, FamilyOf(track), _projects.Project.Genre?.Humanize ?? 1f);
        else
            _noteEffects.ClearHumanization(pattern);
        _composition.NotifyTrackContentChanged(track);
        Editor?.RefreshAll();
    }

    /// <summary>Sets the active melodic editor's LIVE toggle from the selected pattern, without raising it.</summary>
    public void SyncToggle()
    {
        if ((Editor ?? _host.ActiveEditor as IMelodicEditor) is not { } editor) return;
        var pattern = EditedPattern();
        editor.SetEffectsToggle(pattern is not null && Enumerable.Range(0, pattern.Events.Count)
            .Any(i => pattern.EffectLayer.Get(i).Any(e => e.Source == HumanizeSource)));
    }

    private void ApplyTrackEffects(Track? track, SectionRegion? section)
    {
        // During playback the sequencer applies each section's effects as it reaches it.
        if (track is null || section is null || track.NativeTrackId <= 0 || _composition.IsPlaying) return;
        if (_composition.FindPlacement(section, track) is not { } placement) return;

        var effects = _host.AudioEffects;
        effects.ApplyAllEffects(track, placement);
        var applied = TrackEffectRouter.GetAllEffects(track, placement).Select(e => e.Slot).ToHashSet();
        foreach (var descriptor in EffectCatalog.All)
        {
            if (!applied.Contains(descriptor.Slot))
                effects.ApplyEffect(track.NativeTrackId, descriptor.Slot, null!);
        }
        effects.ApplyEffectOrder(track.NativeTrackId, track.AutoEffectOrder ? null! : track.EffectOrder!);
    }

    /// <summary>The note pattern the melodic editors edit for the selection: a plain pattern, or a voice take's melody.</summary>
    private Pattern? EditedPattern() => _composition.CurrentData switch
    {
        Pattern pattern => pattern,
        VoicePattern voice => voice.Melody,
        _ => null,
    };

    private GeneralMidiFamily FamilyOf(Track track) =>
        _library.GetAll().FirstOrDefault(i => i.Id == track.InstrumentId)?.MidiFamily ?? GeneralMidiFamily.Piano;
}
