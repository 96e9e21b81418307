using Avalonia.Controls;
using Avalonia.Input;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Playback.Engine;

namespace Tortarix.UI.Studio.Shell;

/// <summary>
/// Sees every key of the main window before the focused control does. Keys typed into a text
/// field stay there; the rest go to the active editor, and what the editor leaves is the window's
/// transport. The tree fixes no key map, so this one is chosen: Space plays or stops the song,
/// Page Up / Page Down jump to the previous / next section. While the arrangement tab is shown the
/// editor gets no keys.
/// </summary>
internal sealed class KeyboardTunnelService(TransportService transport)
{
    private IKeyboardReceiver? _editor;

    public bool IsArrangementActive { get; set; }

    public void SetEditorReceiver(IKeyboardReceiver receiver) => _editor = receiver;

    /// <summary>Returns true when the key was consumed.</summary>
    public bool HandleTunnelKey(KeyEventArgs e, IInputElement? focused)
    {
        if (focused is TextBox or AvaloniaEdit.Editing.TextArea or NumericUpDown)
            return false;
        if (!IsArrangementActive && _editor is not null && _editor.HandleKeyDown(e))
            return true;
        if (e.KeyModifiers != KeyModifiers.None)
            return false;
        switch (e.Key)
        {
            case Key.Space:
                transport.TogglePlayPause();
                return true;
            case Key.PageUp:
                transport.SkipSection(-1);
                return true;
            case Key.PageDown:
                transport.SkipSection(1);
                return true;
            default:
                return false;
        }
    }
}
