using Avalonia.Controls;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Instruments.Shared.ComposeTools;

namespace Tortarix.UI.Instruments.Piano.Tools;

/// <summary>
/// The compose tool that switches the piano editor's candidate mode (suggested next notes drawn in
/// the grid) on and off.
/// </summary>
internal sealed class CandidateModeTool(PianoEditor editor) : IComposeTool
{
    public Control Build()
    {
        var toggle = new KiwiIconToggle { Icon = "✦", IsChecked = editor.CandidateModeEnabled };
        ToolTip.SetTip(toggle, "Suggestions — show candidate next notes in the grid; click one to place it");
        toggle.Toggled += on => editor.CandidateModeEnabled = on;
        editor.CandidateModeChanged += on =>
        {
            toggle.SuppressEvents = true;
            toggle.IsChecked = on;
            toggle.SuppressEvents = false;
        };
        return toggle;
    }
}
