using Avalonia.Controls;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>The two rows an editor header is built from (see <see cref="EditorStripHelpers.BuildHeaderRow"/>).</summary>
internal sealed class EditorHeaderParts
{
    public StackPanel ComposeStrip { get; init; } = null!;
    public StackPanel SoundDesignStrip { get; init; } = null!;
}
