namespace Tortarix.UI.SessionComposer.Pedals;

/// <summary>
/// Raw footswitch/pedal-key input from any source — MIDI CC (a rehearsal
/// keyboard's MSTR PEDAL jack), or a future WebSocket/iPad adapter that
/// just needs to raise the same event.
/// </summary>
internal interface IPedalInputSource : IDisposable
{
    /// <summary>
    /// Fires on every footswitch down (<c>pressed == true</c>) and up
    /// (<c>pressed == false</c>). The first argument is a
    /// 1-based footswitch index — this app only handles one footswitch per source
    /// right now, but the argument exists so a multi-footswitch source
    /// could reuse the same event shape later.
    /// </summary>
    event Action<int, bool>? PedalChanged;
}
