using Tortarix.Audio.Clips;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Audio.KiwiSynth;
using Tortarix.Audio.Sfz;
using Tortarix.Audio.Vst3;
using Tortarix.Core;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Playback;

namespace Tortarix.Audio;

/// <summary>
/// The audio part put together: starts the native host (or, when it does not start, a host that
/// plays nothing), and builds on it the sequencer, the MIDI output that reaches every engine, the
/// instrument loader and the engines themselves. The app shares one instance.
/// </summary>
public sealed class AudioService : IDisposable
{
    private bool _disposed;

    public AudioService() : this(new NativeHostAdapter())
    {
    }

    internal AudioService(INativeHost engine)
    {
        NativeHostAvailable = engine.Init();
        if (!NativeHostAvailable) Logger.Warn("[AudioService] Native audio host not started — running without audio.");
        Host = NativeHostAvailable ? engine : new NativeHostStub();

        Vst3KeyswitchConfig = new Vst3KeyswitchConfig();
        Vst3Provider = new Vst3InstrumentProvider(Host);
        KiwiSynthManager = new KiwiSynthEngineManager(Host);
        Kiwipulse = KiwipulseHostFactory.Create(Host);

        var sfzProvider = new SfzInstrumentProvider();
        MidiOutput = new InstrumentMidiRouter(
            new Vst3MidiOutput(Host, Vst3KeyswitchConfig, Timing),
            new SfzMidiOutput(sfzProvider, new NativeSamplePlayer(Host), Timing),
            new KiwiSynthMidiOutput(KiwiSynthManager),
            new KiwipulseMidiOutput(Kiwipulse));
        InstrumentLoader = new InstrumentLoader(sfzProvider, Vst3Provider, Host, KiwiSynthManager, Kiwipulse);
        Sequencer = new PlaybackSequencer(MidiOutput) { ClipOutput = new NativeClipOutput(Host) };
    }

    /// <summary>The native host, or a silent stand-in when it did not start.</summary>
    public INativeHost Host { get; }

    public bool NativeHostAvailable { get; }

    public PlaybackSequencer Sequencer { get; }

    /// <summary>Tempo for the tick-to-time conversions of the outputs.</summary>
    public TickTiming Timing { get; } = new();

    public IMidiOutput MidiOutput { get; }

    public IInstrumentLoader InstrumentLoader { get; }

    public Vst3InstrumentProvider Vst3Provider { get; }

    public Vst3KeyswitchConfig Vst3KeyswitchConfig { get; }

    public IKiwipulseHost Kiwipulse { get; }

    public KiwiSynthEngineManager KiwiSynthManager { get; }

    public string[] GetOutputDevices() => Host.GetOutputDevices();

    public string GetCurrentOutputDevice() => Host.GetCurrentOutputDevice();

    public bool SetOutputDevice(string deviceName) => Host.SetOutputDevice(deviceName);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Sequencer.Dispose();
        Kiwipulse.Dispose();
        KiwiSynthManager.Dispose();
        Host.Shutdown();
    }
}
