namespace Tortarix.Audio.Kiwipulse;

internal sealed partial class KiwipulseMidiOutput
{
    private readonly IKiwipulseHost _host;
    private int _outsidePadZoneCount;
}
