/*
 * One tour step: card title and text, an optional spotlight control, and enter/leave actions.
 */
namespace Tortarix.UI.Studio.Shell;

internal sealed class IntroStep
{
    public required string Title { get; init; }
    public required string Description { get; init; }
    public Avalonia.Controls.Control? Target { get; init; }
    public System.Action? Setup { get; init; }
    public System.Action? Teardown { get; init; }
}
