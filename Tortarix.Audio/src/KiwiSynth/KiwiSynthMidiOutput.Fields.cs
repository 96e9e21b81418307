namespace Tortarix.Audio.KiwiSynth;

internal sealed partial class KiwiSynthMidiOutput
{
    private readonly KiwiSynthEngineManager _manager;
}
