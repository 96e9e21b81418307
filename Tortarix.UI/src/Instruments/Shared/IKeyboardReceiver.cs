using Avalonia.Input;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>A widget that can take focus and accept type-to-input. Used by callers that want to know "did I just swallow this keypress?" without naming a concrete widget type.</summary>
internal interface IKeyboardReceiver
{
    /// <summary>
    /// Returns true when the key was consumed, so the caller stops routing it.
    /// </summary>
    bool HandleKeyDown(KeyEventArgs e);
}
