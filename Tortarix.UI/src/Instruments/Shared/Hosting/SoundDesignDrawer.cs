using Avalonia;
using Avalonia.Controls;
using Tortarix.UI.Core.Controls;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// The SOUND DESIGN drawer under the editor: the active editor's own strip (tone, FX toggle,
/// presets), the shared content (the effect strip), the editor's sound-design form and the
/// automation lanes. The two editor slots are re-pointed on every editor switch.
/// </summary>
internal sealed class SoundDesignDrawer : Border
{
    private readonly ContentControl _editorStrip = new();
    private readonly ContentControl _editorContent = new();

    public SoundDesignDrawer(Control content, Control automationPanel)
    {
        var body = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(12, 0, 12, 4),
            Children = { _editorStrip, content, _editorContent, automationPanel },
        };
        Child = new CollapsibleSection("Sound design", body, defaultExpanded: true);
    }

    /// <summary>Shows the editor's strip; null clears the slot.</summary>
    public void SetEditorStrip(Control? strip)
    {
        _editorStrip.Content = strip;
        _editorStrip.IsVisible = strip is not null;
    }

    /// <summary>Shows the editor's sound-design form; null clears the slot.</summary>
    public void SetEditorContent(Control? content)
    {
        _editorContent.Content = content;
        _editorContent.IsVisible = content is not null;
    }
}
