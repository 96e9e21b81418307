using Avalonia.Input;
using Avalonia.Interactivity;

namespace Tortarix.UI.SessionComposer.Pedals;

/// <summary>
/// USB foot pedals that type keys (HID keyboards), and the computer keyboard itself: each bound
/// key is a footswitch. Keys are seen on the tunnel route, before focused controls take them.
/// </summary>
internal sealed class HidPedalInputSource : IPedalInputSource
{
    private readonly Dictionary<Key, int> _bindings = [];
    private readonly HashSet<Key> _down = [];
    private readonly InputElement _target;

    public HidPedalInputSource(InputElement target)
    {
        _target = target;
        _target.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        _target.AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
    }

    public event Action<int, bool>? PedalChanged;

    /// <summary>Makes <paramref name="key"/> footswitch <paramref name="pedal"/> (1-based).</summary>
    public void Bind(Key key, int pedal) => _bindings[key] = pedal;

    /// <summary>
    /// Binds the keys that page-turner foot pedals send to the footswitches no binding covers yet:
    /// Page Down is footswitch 1, Page Up footswitch 2, Home footswitch 3. They stay clear of the
    /// QWERTY piano keys, the octave keys (Z, X, F6, F7), F11 and Escape.
    /// </summary>
    public void ApplyDefaultKeyboardBindings()
    {
        (Key Key, int Pedal)[] defaults = [(Key.PageDown, 1), (Key.PageUp, 2), (Key.Home, 3)];
        foreach (var (key, pedal) in defaults)
            if (!_bindings.ContainsValue(pedal) && !_bindings.ContainsKey(key))
                _bindings[key] = pedal;
    }

    public void Dispose()
    {
        _target.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        _target.RemoveHandler(InputElement.KeyUpEvent, OnKeyUp);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_bindings.TryGetValue(e.Key, out int pedal)) return;
        e.Handled = true;
        // Key auto-repeat while the pedal is held is not a new press.
        if (_down.Add(e.Key)) PedalChanged?.Invoke(pedal, true);
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (!_bindings.TryGetValue(e.Key, out int pedal)) return;
        e.Handled = true;
        if (_down.Remove(e.Key)) PedalChanged?.Invoke(pedal, false);
    }
}
