/*
 * Turns sequencer note, controller and pitch-bend calls into native MIDI event structs and passes
 * each one to the engine manager under its track id. Every event goes out on channel 0 with a zero
 * offset. Note-on converts its tick duration into samples using the track's sample rate and the
 * manager's current tempo. The capability queries report no articulations, key range, drum map or
 * parameters.
 */
using System;
using System.Collections.Generic;

namespace Tortarix.Audio.KiwiSynth;

/// <summary>
/// MIDI output that routes note events to a <see cref="KiwiSynthEngineManager"/>.
/// Events are sent to the engine of the given track.
/// Supports CC events, pitch bend, and MIDI note on/off semantics.
/// </summary>
internal sealed partial class KiwiSynthMidiOutput : Tortarix.Sequencer.Midi.IMidiOutput, Tortarix.Sequencer.Midi.IInstrumentCapabilities
{
    /// <summary>Initialises the output using the supplied engine manager.</summary>
    public KiwiSynthMidiOutput(KiwiSynthEngineManager manager)
    {
        _manager = manager;
    }

    /// <summary>
    /// A new, empty set is returned on each call.
    /// </summary>
    public IReadOnlySet<Tortarix.Sequencer.Midi.Articulation> GetSupportedArticulations(Tortarix.Sequencer.Model.Track track)
        => new HashSet<Tortarix.Sequencer.Midi.Articulation>();

    public (int Min, int Max)? GetKeyRange(string instrumentId) => null;

    public IReadOnlyList<Tortarix.Sequencer.Midi.DrumSound> GetDrumMapping(string instrumentId)
        => [];

    public IReadOnlyList<Tortarix.Sequencer.Midi.InstrumentParameter> GetParameters(string instrumentId)
        => [];

    public void NoteOn(int trackId, string instrumentId, int midiNote, float velocity,
        Tortarix.Sequencer.Midi.Articulation articulation = Tortarix.Sequencer.Midi.Articulation.Sustain,
        long durationTicks = 0)
    {
        // The tick duration becomes a sample count before the event is built, so the native side
        // receives the length already converted.
        var evt = new Tortarix.Native.KwMidiEvent
        {
            Type   = Tortarix.Native.NativeKiwiSynth.MidiNoteOn,
            Channel   = 0,
            Data1     = (byte)midiNote,
            Value     = velocity,
            Offset    = 0,
            DurationSamples = TicksToSamples(trackId, durationTicks),
        };
        _manager.MidiSend(trackId, evt);
    }

    /// <summary>
    /// Converts ticks to samples at 480 ticks per beat. For example, 480 ticks at 120 BPM and 48000
    /// Hz gives 480·60·48000/(120·480) = 24000 samples, which is one beat.
    /// </summary>
    private int TicksToSamples(int trackId, long durationTicks)
    {
        // A non-positive duration yields 0, as do an unusable sample rate or tempo below.
        if (durationTicks <= 0) return 0;
        double sampleRate = _manager.GetSampleRate(trackId);
        double bpm = _manager.CurrentBpm;
        if (sampleRate <= 0 || bpm <= 0) return 0;
        const double ticksPerBeat = 480.0;
        double samples = durationTicks * 60.0 * sampleRate / (bpm * ticksPerBeat);
        if (samples <= 0) return 0;
        // Very long durations saturate at int.MaxValue rather than overflowing the cast.
        if (samples > int.MaxValue) return int.MaxValue;
        // The cast truncates, so a fractional sample count such as 23999.7 becomes 23999.
        return (int)samples;
    }

    public void NoteOff(int trackId, string instrumentId, int midiNote)
    {
        var evt = new Tortarix.Native.KwMidiEvent
        {
            Type   = Tortarix.Native.NativeKiwiSynth.MidiNoteOff,
            Channel   = 0,
            Data1     = (byte)midiNote,
            Value     = 0f,
            Offset    = 0,
        };
        Tortarix.Core.Logger.Debug($"[KiwiSynthMidiOutput] NoteOff midi={midiNote} trackId={trackId} instrumentId='{instrumentId}'");
        _manager.MidiSend(trackId, evt);
    }

    public void SendCC(int trackId, string instrumentId, byte controller, byte value)
    {
        // The 0–127 controller value is scaled to 0..1, so 127 gives 1.0 and 64 gives about 0.504.
        var evt = new Tortarix.Native.KwMidiEvent
        {
            Type   = Tortarix.Native.NativeKiwiSynth.MidiCC,
            Channel   = 0,
            Data1     = controller,
            Value     = value / 127f,
            Offset    = 0,
        };
        Tortarix.Core.Logger.Debug($"[KiwiSynthMidiOutput] SendCC controller={controller} value={value} trackId={trackId} instrumentId='{instrumentId}'");
        _manager.MidiSend(trackId, evt);
    }

    /// <summary>
    /// Any short is accepted, and the clamp caps values past the 14-bit range: 16384 would give
    /// 2.0, which becomes 1.0.
    /// </summary>
    public void PitchBend(int trackId, string instrumentId, short value)
    {
        // Normalize: 14-bit pitch bend range is -8192..+8191.
        // Divide by 8192.0f to get approximately -1.0f..+0.9999f.
        float normalized = System.Math.Clamp(value / 8192f, -1f, 1f);

        var evt = new Tortarix.Native.KwMidiEvent
        {
            Type   = Tortarix.Native.NativeKiwiSynth.MidiPitchBend,
            Channel   = 0,
            Data1     = 0,
            Value     = normalized,
            Offset    = 0,
        };
        Tortarix.Core.Logger.Debug($"[KiwiSynthMidiOutput] PitchBend value={value} normalized={normalized:F3} trackId={trackId} instrumentId='{instrumentId}'");
        _manager.MidiSend(trackId, evt);
    }
}
