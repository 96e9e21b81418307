/*
 * Lists the drag states a grid interaction can be in, None meaning idle.
 */
namespace Tortarix.UI.Instruments.Piano;

public enum InteractionMode
{
    None,
    Resizing,
    Moving,
    MovingPlaybackCursor,
    SelectingRect,
}
