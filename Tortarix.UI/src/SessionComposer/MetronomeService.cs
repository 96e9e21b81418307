using Avalonia.Threading;
using Tortarix.Audio.Vst3;
using Tortarix.Sequencer;
using Tortarix.UI.Core.Services;

namespace Tortarix.UI.SessionComposer;

/// <summary>
/// The session's click: on every beat the playhead crosses it sounds the metronome bell (first
/// beat of a bar) or click through the native host, while <see cref="SessionComposerViewModel.IsMetronomeEnabled"/>.
/// </summary>
/// <remarks>
/// The host has no click of its own, so the metronome sounds on a built-in drum synth track of its
/// own (created on <see cref="Start"/>, destroyed on <see cref="Dispose"/>), with the General MIDI
/// drum map's notes 33 "Metronome Click" and 34 "Metronome Bell".
/// </remarks>
internal sealed class MetronomeService : IDisposable
{
    private const int ClickNote = 33;
    private const int BellNote = 34;

    private readonly CompositionService _composition;
    private readonly INativeHost _host;
    private readonly DispatcherTimer _timer;
    private readonly SessionComposerViewModel _vm;
    private long _lastBeat = -1;
    private int _track;

    public MetronomeService(INativeHost host, CompositionService composition, SessionComposerViewModel vm)
    {
        _host = host;
        _composition = composition;
        _vm = vm;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(5) };
        _timer.Tick += (_, _) => OnTick();
    }

    public void Start()
    {
        _track = _host.CreateSynth("tr909");
        _timer.Start();
    }

    public void Dispose()
    {
        _timer.Stop();
        _host.DestroySynth(_track);
    }

    private void OnTick()
    {
        long beat = _composition.IsPlaying ? _composition.RelativePlayheadTick / SequencerClock.TicksPerBeat : -1;
        if (beat == _lastBeat) return;
        _lastBeat = beat;
        if (beat < 0 || !_vm.IsMetronomeEnabled) return;
        bool downbeat = beat % (SequencerClock.TicksPerBar / SequencerClock.TicksPerBeat) == 0;
        // A sixteenth at the session's tempo.
        int samples = (int)(_host.GetHostSampleRate() * 15 / _vm.Bpm);
        _host.NoteOn(_track, downbeat ? BellNote : ClickNote, downbeat ? 1f : 0.7f, samples);
    }
}
