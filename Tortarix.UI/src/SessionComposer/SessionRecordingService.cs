using Avalonia.Threading;
using Tortarix.Audio.Midi;
using Tortarix.Core;
using Tortarix.Generative;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.Theory.Core;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Playback.Engine;

namespace Tortarix.UI.SessionComposer;

/// <summary>
/// Live loop recording for the Session Composer: loops the first bars of the selected section and
/// records what is played on the selected track into takes. Each pass of the loop that is played
/// into, or each punched-in stretch, is one take; takes stay in the session (heard from the next
/// pass on and shown in the view model) until <see cref="CommitAll"/> writes them into the
/// track's pattern or <see cref="DiscardAll"/> drops them.
/// </summary>
/// <remarks>
/// Notes come from <see cref="HandleInputNote"/> (the QWERTY keys, sounded here on the track's
/// instrument) and from the MIDI keyboard (sounded by the studio's <see cref="RecordingService"/>,
/// recorded here). Ticks are relative to the loop start, which is the section start.
/// </remarks>
internal sealed class SessionRecordingService
{
    private readonly IMessageBus _bus;
    private readonly HarmonicChordStripService _chordStrip;
    private readonly CompositionService _composition;
    private readonly Dictionary<int, InProgressNote> _held = [];
    private readonly MidiInputService _midiInput;
    private readonly IMidiOutput _output;
    private readonly SessionPatternSource _source = new();
    private readonly List<NoteEvent> _take = [];
    private readonly List<List<NoteEvent>> _takes = [];
    private readonly DispatcherTimer _timer;
    private readonly TransportService _transport;
    private readonly SessionComposerViewModel _vm;
    private Pattern? _ghostPattern;
    private long _lastTick = -1;
    private long _loopTicks;
    private Pattern? _pattern;
    private bool _punchedIn;
    private long _sectionStart;
    private Track? _track;

    public SessionRecordingService(CompositionService composition, TransportService transport,
        MidiInputService midiInput, IMidiOutput output, IMessageBus bus, HarmonicChordStripService chordStrip,
        SessionComposerViewModel vm)
    {
        _chordStrip = chordStrip;
        _composition = composition;
        _transport = transport;
        _midiInput = midiInput;
        _output = output;
        _bus = bus;
        _vm = vm;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += (_, _) => OnFrame();
    }

    /// <param name="loopBars">Bars of the loop, within the section; 0 loops the whole section.</param>
    public void Start(int loopBars)
    {
        _track = _composition.CurrentTrack;
        var section = _composition.CurrentSection;
        _sectionStart = section is null ? 0 : _composition.SectionStartTick(section);
        _loopTicks = LoopTicks(section, loopBars);
        // Only note patterns take recorded notes (drum and guitar patterns have their own editors);
        // on another kind the session still plays and shows what is played.
        _pattern = _composition.ResolveForEditing(section, _track).GetAwaiter().GetResult() as Pattern;
        // The ghost track is the one the ghost notes come from; it plays at the chosen volume.
        var ghostSource = _composition.Tracks.FirstOrDefault(t => t.Id == _track?.GhostNoteSourceTrackId);
        _ghostPattern = ghostSource?.GetPlacementAt(_sectionStart)?.Pattern as Pattern;
        _vm.SuggestionNotes = _vm.SuggestionEnabled ? Suggest() : [];
        _midiInput.NoteReceived += OnMidiNote;
        Refresh();
        SetPunchedIn(true);
        PlayLoop();
        _timer.Start();
    }

    /// <summary>The loop a session plays: the chosen bars within the section, or all of it.</summary>
    public static long LoopTicks(SectionRegion? section, int loopBars)
    {
        long sectionLength = section?.LengthTicks ?? SequencerClock.TicksPerBar * Math.Max(1, loopBars);
        return loopBars > 0 ? Math.Min(loopBars * SequencerClock.TicksPerBar, sectionLength) : sectionLength;
    }

    public void Stop()
    {
        _timer.Stop();
        _midiInput.NoteReceived -= OnMidiNote;
        SetPunchedIn(false);
        _transport.Stop();
        _vm.IsPlaying = false;
        _vm.LoopProgress = 0;
    }

    /// <summary>Plays the loop from its start again; the pass played so far is dropped.</summary>
    public void Restart()
    {
        _held.Clear();
        _take.Clear();
        Publish();
        PlayLoop();
    }

    /// <summary>Punches in (recording from here on), or out (the take ends, the loop plays on).</summary>
    public void TogglePunchInOut()
    {
        if (_punchedIn)
        {
            EndHeldNotes(Advance());
            CloseTake();
            SetPunchedIn(false);
        }
        else
        {
            SetPunchedIn(true);
            if (!_vm.IsPlaying) PlayLoop();
        }
        Publish();
    }

    /// <summary>Drops the take being played, or when it holds nothing, the last finished one.</summary>
    public void UndoLastTake()
    {
        if (_take.Count > 0 || _held.Count > 0)
        {
            _take.Clear();
            _held.Clear();
        }
        else if (_takes.Count > 0)
            _takes.RemoveAt(_takes.Count - 1);
        Refresh();
        Publish();
    }

    /// <summary>Writes every take into the track's pattern in the section.</summary>
    public void CommitAll()
    {
        EndHeldNotes(Advance());
        CloseTake();
        if (_pattern is not null && _takes.Count > 0)
        {
            foreach (var note in _takes.SelectMany(t => t)) _pattern.AddNote(note);
            _composition.NotifyTrackContentChanged(_track!);
        }
        _takes.Clear();
        Refresh();
        Publish();
    }

    public void DiscardAll()
    {
        _held.Clear();
        _take.Clear();
        _takes.Clear();
        Refresh();
        Publish();
    }

    public void TogglePlayPause()
    {
        if (!_vm.IsPlaying)
        {
            PlayLoop();
            return;
        }
        EndHeldNotes(Advance());
        _transport.Stop();
        _vm.IsPlaying = false;
        _lastTick = -1;
        Publish();
    }

    /// <summary>A note from the QWERTY keys (UI thread): sounds it on the track and records it.</summary>
    public void HandleInputNote(RawMidiInputEvent e)
    {
        if (_track is { InstrumentId: { } instrument })
        {
            if (e.IsNoteOn) _output.NoteOn(_track.NativeTrackId, instrument, e.Note, e.Velocity);
            else _output.NoteOff(_track.NativeTrackId, instrument, e.Note);
        }
        Capture(e);
    }

    /// <summary>The MIDI keyboard's notes arrive on its thread and already sound on the track.</summary>
    private void OnMidiNote(RawMidiInputEvent e) => Dispatcher.UIThread.Post(() => Capture(e));

    private void Capture(RawMidiInputEvent e)
    {
        long tick = Advance();
        if (e.IsNoteOn)
        {
            if (_punchedIn && tick >= 0) _held[e.Note] = new InProgressNote(e.Note, tick, e.Velocity);
        }
        else if (_held.Remove(e.Note, out var on))
        {
            _take.Add(NoteOf(on, tick));
            Refresh();
        }
        Publish();
    }

    private void PlayLoop()
    {
        _composition.PlayFrom(_source);
        _transport.Play(0, 0, new LoopRegion(0, _loopTicks));
        _vm.IsPlaying = true;
        _lastTick = 0;
    }

    /// <summary>
    /// The loop tick now (-1 while stopped); a tick below the last one seen means the loop came
    /// round, which ends the pass's take.
    /// </summary>
    private long Advance()
    {
        // Held at the loop's last tick until the sequencer has wound its clock back.
        long tick = _composition.IsPlaying ? Math.Clamp(_composition.RelativePlayheadTick, 0, _loopTicks - 1) : -1;
        if (tick >= 0 && tick < _lastTick)
        {
            var held = _held.Values.ToList();
            EndHeldNotes(_loopTicks);
            CloseTake();
            // Keys held through the loop's end go on in the next pass.
            foreach (var on in held) _held[on.MidiNote] = on with { StartTick = 0 };
            Refresh();
            Publish();
        }
        _lastTick = tick;
        return tick;
    }

    private void OnFrame()
    {
        long tick = Advance();
        _vm.IsPlaying = _composition.IsPlaying;
        if (tick < 0) return;
        _vm.LoopProgress = (double)tick / _loopTicks;
        _vm.CurrentChordName = HarmonicSlot.ActiveChordAt(_composition.ChordProgression, _sectionStart + tick)
            ?.ToDisplayString(_composition.Key) ?? "";
    }

    private void EndHeldNotes(long tick)
    {
        if (tick >= 0)
            foreach (var on in _held.Values) _take.Add(NoteOf(on, tick));
        _held.Clear();
    }

    private void CloseTake()
    {
        if (_take.Count == 0) return;
        _takes.Add([.. _take]);
        _take.Clear();
    }

    private static NoteEvent NoteOf(InProgressNote on, long end) =>
        new(Note.FromMidi(on.MidiNote), on.StartTick, Math.Max(1, end - on.StartTick), on.Velocity);

    private void SetPunchedIn(bool punchedIn)
    {
        if (_punchedIn == punchedIn) return;
        _punchedIn = punchedIn;
        _bus.Publish(new RecordingModeChangedMessage(punchedIn ? RecordingMode.Overdub : RecordingMode.Idle));
    }

    private void Publish()
    {
        _vm.PlayedNotes = [.. _takes.SelectMany(t => t), .. _take];
        _vm.InProgressNotes = [.. _held.Values];
        _vm.TakeCount = _takes.Count + (_take.Count > 0 ? 1 : 0);
    }

    /// <summary>What the loop plays from its next pass: the track's pattern with the takes, and the ghost track at its volume.</summary>
    private void Refresh()
    {
        var swaps = new Dictionary<ITrackPattern, ITrackPattern>(ReferenceEqualityComparer.Instance);
        if (_pattern is not null)
        {
            var withTakes = (Pattern)_pattern.Clone();
            foreach (var note in _takes.SelectMany(t => t).Concat(_take)) withTakes.AddNote(note);
            swaps[_pattern] = withTakes;
        }
        if (_ghostPattern is not null)
        {
            // A clone keeps the effects, note properties and trailing rest; each note is scaled in
            // its place, so the index-keyed entries stay with it.
            var ghost = (Pattern)_ghostPattern.Clone();
            foreach (var note in _ghostPattern.Events) ghost.ReplaceNote(note, note with { Velocity = note.Velocity * _vm.GhostTrackVolume });
            swaps[_ghostPattern] = ghost;
        }
        _source.Swaps = swaps;
    }

    /// <summary>Candidate notes for the loop from the chosen generator, within the QWERTY span around the ghost notes.</summary>
    private IReadOnlyList<NoteEvent> Suggest()
    {
        // The section's chords (section-relative), clipped to the loop.
        var chords = _chordStrip.SectionProgression
            .Where(s => s.StartTick < _loopTicks)
            .Select(s => new HarmonicSlot(s.Chord, Math.Max(0, s.StartTick), Math.Min(s.EndTick, _loopTicks) - Math.Max(0, s.StartTick)))
            .ToList();
        var ghost = _composition.GhostNotes.Select(n => n.MidiNote).OrderBy(m => m).ToList();
        int centre = ghost.Count > 0 ? ghost[ghost.Count / 2] : 66;
        var (generator, context) = MelodyApproachFactory.Create(_vm.GeneratorType, chords, _composition.Key,
            _loopTicks, Math.Max(0, centre - 8), Math.Min(127, centre + 8));
        return generator.Generate(context, Random.Shared);
    }

    /// <summary>Plays swapped patterns in place of the project's; read on the sequencer's thread.</summary>
    private sealed class SessionPatternSource : IPatternSource
    {
        public volatile IReadOnlyDictionary<ITrackPattern, ITrackPattern> Swaps =
            new Dictionary<ITrackPattern, ITrackPattern>();

        public ITrackPattern PatternFor(Track track, PatternPlacement placement) =>
            Swaps.TryGetValue(placement.Pattern, out var swapped) ? swapped : placement.Pattern;
    }
}
