using Tortarix.Audio;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Core.Services;

namespace Tortarix.UI.Playback.Engine;

/// <summary>
/// Lets the chord strip be heard: a chord picked or edited there (<see cref="PreviewChordMessage"/>)
/// sounds for one beat, and the strip's play button plays a run of chords one after another at the
/// project tempo. One preview sounds at a time; a new one ends the last.
/// </summary>
/// <remarks>
/// Chords sound on the selected track's instrument when it is a pitched one, else on the first
/// pitched track that has an instrument (chosen); with none, nothing sounds.
/// </remarks>
internal sealed class ChordPreviewService
{
    private const float Velocity = 0.7f;
    private readonly AudioService _audio;
    private readonly CompositionService _composition;
    private readonly List<(Track Track, int Note)> _sounding = [];
    private CancellationTokenSource? _preview;
    private bool _progression;

    public ChordPreviewService(AudioService audio, CompositionService composition, IMessageBus bus)
    {
        _audio = audio;
        _composition = composition;
        bus.Subscribe<PreviewChordMessage>(msg =>
            Start([new HarmonicSlot(msg.Chord, 0, SequencerClock.TicksPerBeat)], msg.Octave, progression: false));
    }

    /// <summary>True while a progression started by <see cref="PreviewProgression"/> plays.</summary>
    public bool IsPreviewPlaying => _preview is not null && _progression;

    /// <summary>Plays the chords in order from the first one's start, keeping their lengths and gaps.</summary>
    public void PreviewProgression(IReadOnlyList<HarmonicSlot> slots, int octave) => Start(slots, octave, progression: true);

    public void StopPreview()
    {
        _preview?.Cancel();
        _preview = null;
        ReleaseAll();
    }

    private void Start(IReadOnlyList<HarmonicSlot> slots, int octave, bool progression)
    {
        StopPreview();
        if (slots.Count == 0 || Voice() is not { } track) return;
        _preview = new CancellationTokenSource();
        _progression = progression;
        _ = PlayAsync(slots, octave, track, _preview);
    }

    private async Task PlayAsync(IReadOnlyList<HarmonicSlot> slots, int octave, Track track, CancellationTokenSource preview)
    {
        try
        {
            long tick = slots[0].StartTick;
            foreach (var slot in slots)
            {
                if (slot.StartTick > tick) await Task.Delay(_audio.Timing.TicksToMs(slot.StartTick - tick), preview.Token);
                // A delay that ended just before the cancel still resumes: a newer preview owns the notes then.
                preview.Token.ThrowIfCancellationRequested();
                foreach (var note in slot.Chord.Voicing(octave))
                {
                    _audio.MidiOutput.NoteOn(track.NativeTrackId, track.InstrumentId!, note.MidiNote, Velocity);
                    _sounding.Add((track, note.MidiNote));
                }
                await Task.Delay(_audio.Timing.TicksToMs(slot.DurationTicks), preview.Token);
                preview.Token.ThrowIfCancellationRequested();
                ReleaseAll();
                tick = slot.EndTick;
            }
        }
        catch (OperationCanceledException)
        {
            // StopPreview or a newer preview released the notes.
            return;
        }
        if (_preview == preview) _preview = null;
    }

    private void ReleaseAll()
    {
        foreach (var (track, note) in _sounding)
            _audio.MidiOutput.NoteOff(track.NativeTrackId, track.InstrumentId ?? "", note);
        _sounding.Clear();
    }

    private Track? Voice()
    {
        static bool Pitched(Track? t) => t is { NativeTrackId: > 0, InstrumentId.Length: > 0 }
            && t.Type is not (TrackType.Drums or TrackType.AudioClip or TrackType.Voice);
        var current = _composition.CurrentTrack;
        return Pitched(current) ? current : _composition.Tracks.FirstOrDefault(Pitched);
    }
}
