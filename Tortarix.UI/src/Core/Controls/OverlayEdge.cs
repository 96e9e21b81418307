/*
 * Names which side, left or right, an overlay sits against.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Tortarix.UI.Core.Controls;

public enum OverlayEdge
{
    Left,
    Right,
}
