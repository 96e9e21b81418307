/*
 * Builds the bottom-strip controls for a track's compressor: a picker that chooses another track
 * as the sidechain key, an envelope editor, and a knob for one compressor macro. The picker stores
 * the chosen track's Id in the consumer track's properties. When both tracks have native ids, it
 * also routes the sidechain through the effect service. The knob row is visible only while a
 * source is chosen. The envelope editor and the knob write into the compressor's view model and
 * report through the supplied settings-changed callback.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Audio.Effects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Effects;

/// <summary>
/// Panel content for the Compressor's bottom strip: sidechain source picker,
/// duck envelope editor and key-filter knob.
/// </summary>
internal sealed class SidechainPanel
{
    /// <summary>
    /// The compressor macro driven by the key-filter knob.
    /// </summary>
    private const int KeyHpfMacroIndex = 4;

    private readonly EffectCardViewModel _compressorVm;
    private readonly CompositionService _compositionService;
    private readonly Track _consumerTrack;
    private readonly AudioEffectService _effectService;
    /// <summary>
    /// Called after envelope edits, after knob turns, and when picking a source turns the
    /// compressor on.
    /// </summary>
    private readonly Action _onSettingsChanged;

    public SidechainPanel(Track consumerTrack, EffectCardViewModel compressorVm,
        AudioEffectService effectService, CompositionService compositionService,
        Action onSettingsChanged)
    {
        _consumerTrack = consumerTrack;
        _compressorVm = compressorVm;
        _effectService = effectService;
        _compositionService = compositionService;
        _onSettingsChanged = onSettingsChanged;
    }

    public Control Build()
    {
        var root = new StackPanel { Spacing = 8, Margin = new Thickness(12, 4, 12, 12) };

        // Key-filter row is declared first so the dropdown's initial handler run
        // (which may set its IsVisible) has a defined target; it is inserted into the
        // panel below the dropdown, which is the visually correct position.
        var keyFilterRow = BuildKeyFilterRow();

        var envelopeEditor = new DuckEnvelopeEditor(_compressorVm);
        envelopeEditor.ValueChanged += _onSettingsChanged;

        // The visual order is source row, then envelope editor, then key-filter row.
        root.Children.Add(BuildSourceRow(keyFilterRow));
        root.Children.Add(envelopeEditor);
        root.Children.Add(keyFilterRow);
        return root;
    }

    private Control BuildKeyFilterRow()
    {
        var knob = MakeMacroKnob(KeyHpfMacroIndex);
        var helper = new TextBlock
        {
            Text = "filters the trigger signal — cut kick rumble for a cleaner duck",
            FontSize = 11,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 320,
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(0, 2, 0, 0),
        };
        row.Children.Add(knob);
        row.Children.Add(helper);
        return row;
    }

    private Control BuildSourceRow(Control keyFilterRow)
    {
        // A snapshot of the other tracks, taken once at build time. Combo item k maps to
        // otherTracks[k - 1], and item 0 is reserved for None.
        var otherTracks = _compositionService.Tracks.Where(t => t != _consumerTrack).ToList();
        var combo = new KiwiComboBox { MinWidth = 160 };
        combo.Items.Add("None");
        foreach (var t in otherTracks) combo.Items.Add(t.Name);

        string currentSourceId = _consumerTrack.Properties.Get(TrackProperties.SidechainSource, "")!;
        int idx = otherTracks.FindIndex(t => t.Id == currentSourceId);
        // For example, the second other track's Id selects item 2. When the stored Id matches none
        // of these tracks, the picker falls back to None.
        combo.SelectedIndex = idx >= 0 ? idx + 1 : 0;
        keyFilterRow.IsVisible = combo.SelectedIndex > 0;

        // Visibility for the starting selection is set directly above, because this handler is
        // attached only after SelectedIndex is assigned.
        combo.SelectionChanged += (_, _) =>
        {
            int i = combo.SelectedIndex;
            keyFilterRow.IsVisible = i > 0;
            // Covers both None and an index of -1 when nothing is selected. The stored source is
            // removed and, if the consumer has a native id, the native sidechain is cleared with
            // -1.
            if (i <= 0)
            {
                _consumerTrack.Properties.Remove(TrackProperties.SidechainSource);
                if (_consumerTrack.NativeTrackId > 0)
                    _effectService.SetCompressorSidechain(_consumerTrack.NativeTrackId, -1);
                return;
            }
            var source = otherTracks[i - 1];
            _consumerTrack.Properties.Set(TrackProperties.SidechainSource, source.Id);

            // Duck amount is meaningless while the compressor is disabled.
            if (!_compressorVm.Enabled)
            {
                _compressorVm.Enabled = true;
                _onSettingsChanged();
            }

            // Native routing needs both tracks to have native ids above 0. Otherwise only the
            // property is stored.
            if (_consumerTrack.NativeTrackId > 0 && source.NativeTrackId > 0)
                _effectService.SetCompressorSidechain(
                    _consumerTrack.NativeTrackId, source.NativeTrackId);
        };

        var label = new TextBlock
        {
            Text = "Sidechain key",
            FontSize = 13,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        row.Children.Add(label);
        row.Children.Add(combo);
        return row;
    }

    private KiwiKnob MakeMacroKnob(int macroIndex)
    {
        // The knob starts from the macro's current value and display text. Each turn writes the
        // macro, reformats the label with that macro's own formatter, then notifies.
        var macro = _compressorVm.Macros[macroIndex];
        var knobVm = new KiwiKnobViewModel
        {
            Label = macro.Label,
            Value = _compressorVm.GetMacro(macroIndex),
            DisplayText = macro.FormatDisplay(_compressorVm.GetMacro(macroIndex)),
        };
        return new KiwiKnob(knobVm)
        {
            Radius = 22,
            PenWidth = 3,
            ValueChanged = v =>
            {
                _compressorVm.SetMacro(macroIndex, v);
                knobVm.DisplayText = macro.FormatDisplay(v);
                _onSettingsChanged();
            },
        };
    }
}
