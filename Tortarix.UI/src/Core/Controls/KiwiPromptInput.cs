using Avalonia;
using Avalonia.Controls;

namespace Tortarix.UI.Core.Controls;

/// <summary>A search or prompt box: a TextBox with a placeholder; raises a plain event per edit.</summary>
public class KiwiPromptInput : UserControl
{
    private readonly TextBox _box = new() { MinHeight = 30, CornerRadius = new CornerRadius(8) };

    public KiwiPromptInput()
    {
        Content = _box;
        _box.TextChanged += (_, _) => TextChangedEvent?.Invoke();
    }

    public string Text
    {
        get => _box.Text ?? "";
        set => _box.Text = value;
    }

    public string? Placeholder
    {
        get => _box.PlaceholderText;
        set => _box.PlaceholderText = value;
    }

    public event Action? TextChangedEvent;
}
