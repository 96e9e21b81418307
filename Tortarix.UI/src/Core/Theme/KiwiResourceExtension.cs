using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Tortarix.UI.Core.Theme;

/// <summary>
/// <c>{kc:KiwiResource PrimaryBrush}</c>: a brush of the active palette, named
/// <c>&lt;KiwiPalette member&gt;Brush</c>. The names with no palette member of their own take
/// the nearest palette colour: WarningInk the amber Neutral, Overlay the raised surface
/// (Overlay0), ErrorInk and Mauve the Poor red.
/// </summary>
public sealed class KiwiResourceExtension : MarkupExtension
{
    public KiwiResourceExtension(string key) => Key = key;

    public string Key { get; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        KiwiStyle.MakeBrush(Resolve(Key));

    private static string Resolve(string key) => key switch
    {
        "PrimaryBrush" => KiwiPalette.Primary,
        "TextBrush" => KiwiPalette.Text,
        "GoodBrush" => KiwiPalette.Good,
        "CrustBrush" => KiwiPalette.Crust,
        "WarningInkBrush" => KiwiPalette.Neutral,
        "OverlayBrush" => KiwiPalette.Overlay0,
        "ErrorInkBrush" or "MauveBrush" => KiwiPalette.Poor,
        _ => throw new ArgumentException($"Unknown palette brush '{key}'", nameof(key)),
    };
}
