using Avalonia.Controls;

namespace Tortarix.UI.Core.Controls;

/// <summary>The studio's combo box: a ComboBox drawn with the theme's ComboBox template.</summary>
public class KiwiComboBox : ComboBox
{
    protected override Type StyleKeyOverride => typeof(ComboBox);
}
