using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Tortarix.Audio.Effects;
using Tortarix.Core.Effects;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Song.Mix;

/// <summary>The master bus effects, with the track that keys the master compressor.</summary>
internal sealed class MasterEffectsFlyout : EffectChainFlyout
{
    private readonly MasterEffectStore _store;
    private readonly AudioEffectService _effectService;
    private readonly CompositionService _composition;

    public MasterEffectsFlyout(Control owner, MasterEffectStore store, AudioEffectService effectService, CompositionService composition)
        : base(owner)
    {
        _store = store;
        _effectService = effectService;
        _composition = composition;
    }

    protected override string Title => "Master Effects";
    protected override string Subtitle => "Applied to the whole mix";

    // Chosen: the whole catalog, since AudioEffectService.ApplyAllMasterEffects sends every
    // catalogued slot to the master bus.
    protected override IEnumerable<EffectDescriptor> Descriptors => EffectCatalog.All;

    /// <summary>
    /// This returns the stored settings for the slot, or null when none are stored.
    /// </summary>
    protected override AudioEffectSettings? GetSettings(AudioEffectSlot slot) => _store.Get(slot);

    protected override void Commit(AudioEffectSlot slot, AudioEffectSettings settings)
    {
        // On every edit, the settings are both stored and applied to the master bus.
        _store.Set(slot, settings);
        _effectService.ApplyMasterEffect(slot, settings);
    }

    /// <summary>The master compressor's sidechain source: none, or one of the tracks.</summary>
    protected override Control? Footer
    {
        // Every read builds a new combo from the current track list.
        get
        {
            // The tracks are copied once so that combo item i + 1 is always tracks[i], with item 0
            // being "None".
            var tracks = _composition.Tracks.ToList();
            var combo = new KiwiComboBox { MinWidth = 160 };
            combo.Items.Add("None");
            foreach (var t in tracks) combo.Items.Add(t.Name);
            // When no source is stored, or the stored track is gone, FindIndex gives -1 and "None"
            // is selected.
            combo.SelectedIndex = tracks.FindIndex(t => t.Id == _store.SidechainSourceTrackId) + 1;
            combo.SelectionChanged += (_, _) =>
            {
                // Index 0 ("None") and -1 both mean no source.
                var source = combo.SelectedIndex > 0 ? tracks[combo.SelectedIndex - 1] : null;
                // The track's id is stored even when its native id is not above zero; the engine
                // is then given -1.
                _store.SidechainSourceTrackId = source?.Id;
                // -1 clears the source, as for a track's compressor.
                _effectService.SetMasterCompressorSidechain(source is { NativeTrackId: > 0 } ? source.NativeTrackId : -1);
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
            row.Children.Add(new TextBlock
            {
                Text = "Compressor key",
                FontSize = 13,
                Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
                VerticalAlignment = VerticalAlignment.Center,
            });
            row.Children.Add(combo);
            return row;
        }
    }
}
