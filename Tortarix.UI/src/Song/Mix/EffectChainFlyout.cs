using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Tortarix.Audio.Effects;
using Tortarix.Core.Effects;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Effects;

namespace Tortarix.UI.Song.Mix;

/// <summary>
/// A popup with one effect card per descriptor a chain offers, each loaded from the chain's stored
/// settings; every edit is committed back at once.
/// </summary>
internal abstract class EffectChainFlyout
{
    private readonly Control _owner;
    /// <summary>
    /// This is the most recently opened popup; close requests from the cards close it.
    /// </summary>
    private ParamPopup? _popup;

    protected EffectChainFlyout(Control owner) => _owner = owner;

    protected abstract string Title { get; }
    protected abstract string Subtitle { get; }
    protected abstract IEnumerable<EffectDescriptor> Descriptors { get; }

    /// <summary>Extra row under the cards; none by default.</summary>
    protected virtual Control? Footer => null;

    protected abstract AudioEffectSettings? GetSettings(AudioEffectSlot slot);
    protected abstract void Commit(AudioEffectSlot slot, AudioEffectSettings settings);

    public void Show()
    {
        var list = new StackPanel { Spacing = 8 };
        foreach (var descriptor in Descriptors)
        {
            // A new card model is built for every descriptor on every Show. It is loaded from the
            // stored settings, which may be null when nothing is stored.
            var vm = new EffectCardViewModel(descriptor);
            vm.Load(GetSettings(descriptor.Slot));
            var card = new EffectPopupCard(vm);
            // Each parameter change commits the card's full settings, not just the changed value.
            card.ParameterChanged += () => Commit(descriptor.Slot, vm.ToSettings());
            card.RemoveRequested += () =>
            {
                // Removing an effect only disables it and commits that, so the slot keeps its
                // other values.
                vm.Enabled = false;
                Commit(descriptor.Slot, vm.ToSettings());
            };
            card.CloseRequested += () => _popup?.Close();
            list.Children.Add(card);
        }

        var body = new StackPanel { Spacing = 4, Margin = new Thickness(12) };
        body.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
        });
        body.Children.Add(new TextBlock
        {
            Text = Subtitle,
            FontSize = 11,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
            Margin = new Thickness(0, 0, 0, 6),
        });
        body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 560 });
        // Footer is read once per Show, and an override may build a new control on each read.
        if (Footer is { } footer) body.Children.Add(footer);

        _popup = new ParamPopup(body, _owner);
        _popup.Open();
    }
}
