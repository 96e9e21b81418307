using Avalonia.Threading;
using Tortarix.Audio.Midi;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.Theory.Core;
using Tortarix.UI.Core.Services;

namespace Tortarix.UI.Playback.Engine;

/// <summary>
/// Records played notes into the selected track's pattern in the selected section: after an
/// optional one-bar count-in it plays the section from its start and writes each note played
/// until playback stops or <see cref="StopRecording"/>, snapped to <see cref="QuantizeTicks"/>.
/// </summary>
/// <remarks>
/// Keys from the MIDI input sound on the selected track's instrument at once and are announced as
/// <see cref="LiveInputNoteMessage"/> with their section tick; the message is what gets recorded,
/// so any live source that publishes it records the same way. <see cref="RecordingMode.Listen"/>
/// stands for the count-in, Overdub adds to the pattern, Replace also removes the notes that
/// started in the stretch the take played over.
/// </remarks>
internal sealed class RecordingService
{
    private readonly IMessageBus _bus;
    private readonly CompositionService _composition;
    private readonly Dictionary<int, (long Tick, float Velocity)> _held = [];
    private readonly MidiInputService _midiInput;
    private readonly IMidiOutput _output;
    private readonly List<NoteEvent> _take = [];
    private readonly System.Diagnostics.Stopwatch _takeTime = new();
    private readonly TransportService _transport;
    private DispatcherTimer? _countIn;
    private long _lastTick;
    private Pattern? _pattern;
    private Track? _track;

    public RecordingService(CompositionService composition, TransportService transport,
        MidiInputService midiInput, IMidiOutput output, IMessageBus bus)
    {
        _composition = composition;
        _transport = transport;
        _midiInput = midiInput;
        _output = output;
        _bus = bus;
        midiInput.NoteReceived += OnInputNote;
        bus.Subscribe<LiveInputNoteMessage>(OnLiveNote);
        // Playback ending at the section's end ends the take.
        composition.PlaybackStopped += () => { if (IsRecording) StopRecording(); };
    }

    /// <summary>Idle, Listen during the count-in, or the mode of the take being recorded.</summary>
    public RecordingMode Mode { get; private set; }

    public bool IsRecording => Mode is RecordingMode.Overdub or RecordingMode.Replace;

    /// <summary>Counts one bar of beats (<see cref="RecordingCountdownMessage"/>) before the take.</summary>
    public bool CountIn { get; set; } = true;

    /// <summary>Grid in ticks that note starts and ends snap to; 0 keeps them as played.</summary>
    public long QuantizeTicks { get; set; }

    /// <param name="mode">Overdub or Replace.</param>
    public async Task StartRecordingAsync(RecordingMode mode = RecordingMode.Overdub)
    {
        StopRecording();
        if (_transport.IsPlaying) _transport.Stop();
        var track = _composition.CurrentTrack;
        // Only note patterns take recorded notes; drum and guitar patterns have their own editors.
        if (await _composition.ResolveForEditing(_composition.CurrentSection, track) is not Pattern pattern) return;
        _track = track;
        _pattern = pattern;
        _take.Clear();
        _lastTick = 0;
        // The first input device, unless one is open already.
        if (!_midiInput.IsOpen && _midiInput.GetAvailableDevices().Count > 0) _midiInput.Open(0);

        if (!CountIn)
        {
            Begin(mode);
            return;
        }
        int beats = (int)(SequencerClock.TicksPerBar / SequencerClock.TicksPerBeat);
        SetMode(RecordingMode.Listen);
        _bus.Publish(new RecordingCountdownMessage(beats));
        _countIn = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1 / _transport.Bpm) };
        _countIn.Tick += (_, _) =>
        {
            if (--beats > 0)
            {
                _bus.Publish(new RecordingCountdownMessage(beats));
                return;
            }
            StopCountIn();
            Begin(mode);
        };
        _countIn.Start();
    }

    public void StopRecording()
    {
        StopCountIn();
        if (Mode == RecordingMode.Idle) return;
        var mode = Mode;
        // Where the take ended in the section: playback ran from its start for the time recorded.
        long end = Math.Min(_pattern!.LengthTicks,
            Math.Max(_lastTick, (long)(_takeTime.Elapsed.TotalMinutes * _transport.Bpm * SequencerClock.TicksPerBeat)));
        SetMode(RecordingMode.Idle);
        if (mode != RecordingMode.Listen)
        {
            // Keys still held end where the take ends.
            foreach (var (note, on) in _held) Write(note, on.Tick, end, on.Velocity);
            if (mode == RecordingMode.Replace)
                foreach (var old in _pattern.Events.Where(n => n.StartTick < end && !_take.Contains(n)).ToList())
                    _pattern.RemoveNote(old);
            _composition.NotifyTrackContentChanged(_track!);
        }
        _held.Clear();
        if (_transport.IsPlaying) _transport.Stop();
    }

    private void Begin(RecordingMode mode)
    {
        SetMode(mode);
        _takeTime.Restart();
        // Relative to the selected section: its start to its end. The sequencer stops by itself
        // once nothing is left to play, which in an empty section is at once; a loop reaching past
        // the stop point keeps its clock running until the take reaches the section's end.
        long length = _pattern!.LengthTicks;
        _transport.Play(0, length, new LoopRegion(0, 2 * length));
    }

    private void StopCountIn()
    {
        _countIn?.Stop();
        _countIn = null;
    }

    private void SetMode(RecordingMode mode)
    {
        Mode = mode;
        _bus.Publish(new RecordingModeChangedMessage(mode));
    }

    /// <summary>Arrives on the MIDI input's thread.</summary>
    private void OnInputNote(RawMidiInputEvent e)
    {
        if (_composition.CurrentTrack is { InstrumentId.Length: > 0 } track)
        {
            if (e.IsNoteOn) _output.NoteOn(track.NativeTrackId, track.InstrumentId, e.Note, e.Velocity);
            else _output.NoteOff(track.NativeTrackId, track.InstrumentId, e.Note);
        }
        // Negative while stopped.
        long tick = _composition.IsPlaying ? _composition.RelativePlayheadTick : -1;
        Dispatcher.UIThread.Post(() => _bus.Publish(new LiveInputNoteMessage(e.Note, e.Velocity, e.IsNoteOn, tick)));
    }

    private void OnLiveNote(LiveInputNoteMessage msg)
    {
        if (!IsRecording || msg.Tick < 0) return;
        _lastTick = Math.Max(_lastTick, msg.Tick);
        if (msg.IsNoteOn)
            _held[msg.MidiNote] = (msg.Tick, msg.Velocity);
        else if (_held.Remove(msg.MidiNote, out var on))
        {
            Write(msg.MidiNote, on.Tick, msg.Tick, on.Velocity);
            _composition.NotifyTrackContentChanged(_track!);
        }
    }

    private void Write(int midiNote, long start, long end, float velocity)
    {
        if (QuantizeTicks > 0)
        {
            start = Snap(start);
            end = Math.Max(start + QuantizeTicks, Snap(end));
        }
        // A note started past the pattern's end (the last moments before playback stopped) is dropped.
        if (start >= _pattern!.LengthTicks) return;
        var note = new NoteEvent(Note.FromMidi(midiNote), start, Math.Max(1, end - start), velocity);
        _pattern.AddNote(note);
        _take.Add(note);
    }

    private long Snap(long tick) => (long)Math.Round((double)tick / QuantizeTicks) * QuantizeTicks;
}
