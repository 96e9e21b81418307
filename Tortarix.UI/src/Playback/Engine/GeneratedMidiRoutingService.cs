using Avalonia.Threading;
using Tortarix.Audio.KiwiSynth;
using Tortarix.Core;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Playback.Engine;

/// <summary>
/// Carries the MIDI that Generated tracks' engines produce to the instrument of each one's chosen
/// destination track (<see cref="TrackProperties.GeneratedMidiDestination"/>), and for a source set
/// to capture, writes the routed notes into the destination's pattern where the playhead was.
/// Routing runs while playback runs: the sources' MIDI out and the host's capture are switched on
/// when playback starts and off when it stops, and the captured notes are drained every 10 ms.
/// </summary>
internal sealed class GeneratedMidiRoutingService
{
    private readonly GeneratedMidiNote[] _buffer = new GeneratedMidiNote[256];
    private readonly HashSet<string> _capturing = [];
    private readonly CompositionService _composition;
    /// <summary>Routed notes still held, with the song tick and velocity they started with.</summary>
    private readonly Dictionary<(Track Destination, int Note), (long Tick, float Velocity, bool Capture)> _held = [];
    private readonly KiwiSynthEngineManager _kiwiSynth;
    private readonly IMidiOutput _output;
    private readonly ProjectService _projects;
    private readonly IGeneratedMidiSource _source;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(10) };
    private long _lastTick;
    private GeneratedMidiRouteTable? _routes;

    public GeneratedMidiRoutingService(CompositionService composition, SectionDataService sectionData,
        ProjectService projects, KiwiSynthEngineManager kiwiSynth, IGeneratedMidiSource source,
        IMidiOutput output, IMessageBus bus)
    {
        _composition = composition;
        _projects = projects;
        _kiwiSynth = kiwiSynth;
        _source = source;
        _output = output;
        _timer.Tick += (_, _) => Pump();
        composition.PlaybackStarted += Start;
        composition.PlaybackStopped += Stop;
    }

    public bool IsCapturing(Track source) => _capturing.Contains(source.Id);

    public void SetCapturing(Track source, bool on)
    {
        if (on) _capturing.Add(source.Id);
        else _capturing.Remove(source.Id);
    }

    private void Start()
    {
        // Destinations are resolved once a playback, as the sequencer's route table is meant to be.
        _routes = GeneratedMidiRouteTable.Build(_projects.Project.Tracks);
        if (_routes.IsEmpty) return;
        foreach (int id in _routes.SourceNativeTrackIds) _kiwiSynth.SetMidiOutEnabled(id, true);
        _source.SetCaptureEnabled(true);
        _lastTick = Math.Max(0, _composition.AbsolutePlayheadTick);
        _timer.Start();
    }

    private void Stop()
    {
        if (!_timer.IsEnabled) return;
        Pump();
        _timer.Stop();
        _source.SetCaptureEnabled(false);
        foreach (int id in _routes!.SourceNativeTrackIds) _kiwiSynth.SetMidiOutEnabled(id, false);
        // Notes the engines had not released when playback stopped end here.
        foreach (var ((destination, note), on) in _held)
        {
            _output.NoteOff(destination.NativeTrackId, destination.InstrumentId!, note);
            if (on.Capture) Capture(destination, note, on.Tick, _lastTick, on.Velocity);
        }
        _held.Clear();
    }

    private void Pump()
    {
        long tick = _composition.AbsolutePlayheadTick;
        if (tick >= 0) _lastTick = tick;
        int count;
        while ((count = _source.Drain(_buffer)) > 0)
            for (int i = 0; i < count; i++) Route(_buffer[i]);
    }

    private void Route(GeneratedMidiNote midi)
    {
        if (!_routes!.TryResolve(midi.TrackId, out var route)) return;
        var destination = route.Destination;
        var key = (destination, midi.Note);
        if (midi.IsNoteOn)
        {
            _output.NoteOn(destination.NativeTrackId, destination.InstrumentId!, midi.Note, midi.Velocity);
            _held[key] = (_lastTick, midi.Velocity, IsCapturing(route.Source));
        }
        else
        {
            _output.NoteOff(destination.NativeTrackId, destination.InstrumentId!, midi.Note);
            if (_held.Remove(key, out var on) && on.Capture)
                Capture(destination, midi.Note, on.Tick, _lastTick, on.Velocity);
        }
    }

    /// <summary>Adds the note to the destination's pattern placed at its start; other kinds of pattern take no notes.</summary>
    private void Capture(Track destination, int note, long startTick, long endTick, float velocity)
    {
        if (destination.GetPlacementAt(startTick) is not { Pattern: Pattern pattern } placement) return;
        pattern.AddNote(new NoteEvent(Note.FromMidi(note), startTick - placement.StartTick,
            Math.Max(1, endTick - startTick), velocity));
        _composition.NotifyTrackContentChanged(destination);
    }
}
