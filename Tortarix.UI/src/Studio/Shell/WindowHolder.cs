using Avalonia.Controls;

namespace Tortarix.UI.Studio.Shell;

/// <summary>
/// Lets the UI wire the <c>Esc</c> close handler after construction without MainWindow
/// needing to know about the dialog's IsOpen property path.
/// </summary>
internal sealed class WindowHolder
{
    /// <summary>
    /// Stays null until the UI assigns it after construction.
    /// </summary>
    public Window? Window { get; set; }
}
