using Avalonia.Controls;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Core.Controls;

/// <summary>
/// Picks one of <see cref="KeyEntry.All"/>; the index is the same one KeyEntry.All and the settings
/// use. <see cref="SelectionChanged"/> carries no arguments.
/// </summary>
public sealed class KeySelector : UserControl
{
    private readonly KiwiComboBox _combo = new() { MinWidth = 160, MaxDropDownHeight = 360 };

    public KeySelector()
    {
        _combo.ItemsSource = KeyEntry.All.Select(k => k.DisplayName).ToList();
        _combo.SelectedIndex = 0;
        _combo.SelectionChanged += (_, _) => SelectionChanged?.Invoke();
        Content = _combo;
    }

    public int SelectedIndex
    {
        get => _combo.SelectedIndex;
        set => _combo.SelectedIndex = value;
    }

    public event Action? SelectionChanged;
}
