/*
 * Every MIDI call and capability query goes to one of four engine outputs, chosen by the
 * instrument id. Route picks the output, and the capability methods cast it to
 * IInstrumentCapabilities, falling back to empty, null or false results when the cast fails.
 * Warm-up and per-hit sounds compare Route's result with a stored field to limit themselves to one
 * engine. Plug-in-reported keyswitches skip routing and go straight to the VST3 output.
 */
using Tortarix.Audio.Kiwipulse;
using Tortarix.Audio.KiwiSynth;
using Tortarix.Audio.Sfz;
using Tortarix.Audio.Vst3;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;

namespace Tortarix.Audio;

/// <summary>
/// The one MIDI output of the app: sends each call to the engine that owns the instrument id, by
/// the same prefixes as <see cref="InstrumentLoader"/>: "vst3:" and "builtin:" to the plug-in host,
/// "synth:" to KiwiSynth, "kiwipulse:" to the drum engine and anything else to the SFZ sampler.
/// The drum engine has no capabilities, so it answers with the interface defaults.
/// </summary>
internal sealed class InstrumentMidiRouter : IMidiOutput, IInstrumentCapabilities, IPerHitSoundOutput
{
    /// <summary>
    /// WarmUp and NoteOnWithSound compare Route's result with these fields by reference, so each of
    /// the four outputs is expected to be its own instance.
    /// </summary>
    private readonly Vst3MidiOutput _vst3;
    private readonly SfzMidiOutput _sfz;
    private readonly KiwiSynthMidiOutput _kiwiSynth;
    private readonly KiwipulseMidiOutput _kiwipulse;

    public InstrumentMidiRouter(Vst3MidiOutput vst3, SfzMidiOutput sfz, KiwiSynthMidiOutput kiwiSynth, KiwipulseMidiOutput kiwipulse)
    {
        _vst3 = vst3;
        _sfz = sfz;
        _kiwiSynth = kiwiSynth;
        _kiwipulse = kiwipulse;
    }

    /// <summary>
    /// Prefixes match ordinally and are case-sensitive, so "synth:lead" goes to KiwiSynth but
    /// "SYNTH:lead" falls through to the sampler, as does a null id.
    /// </summary>
    private IMidiOutput Route(string? instrumentId) => instrumentId switch
    {
        null => _sfz,
        _ when instrumentId.StartsWith("vst3:", StringComparison.Ordinal)
            || instrumentId.StartsWith("builtin:", StringComparison.Ordinal) => _vst3,
        _ when instrumentId.StartsWith("synth:", StringComparison.Ordinal) => _kiwiSynth,
        _ when instrumentId.StartsWith("kiwipulse:", StringComparison.Ordinal) => _kiwipulse,
        _ => _sfz,
    };

    /// <summary>The capabilities of the owning engine, or null for the drum engine.</summary>
    private IInstrumentCapabilities? Capabilities(string? instrumentId) => Route(instrumentId) as IInstrumentCapabilities;

    /// <summary>
    /// The optional arguments are forwarded as received, so the chosen engine sees Sustain and a
    /// zero duration when the caller leaves them out.
    /// </summary>
    public void NoteOn(int trackId, string instrumentId, int midiNote, float velocity,
        Articulation articulation = Articulation.Sustain, long durationTicks = 0)
        => Route(instrumentId).NoteOn(trackId, instrumentId, midiNote, velocity, articulation, durationTicks);

    public void NoteOff(int trackId, string instrumentId, int midiNote) => Route(instrumentId).NoteOff(trackId, instrumentId, midiNote);

    public void PitchBend(int trackId, string instrumentId, short value) => Route(instrumentId).PitchBend(trackId, instrumentId, value);

    public void SendCC(int trackId, string instrumentId, byte controller, byte value)
        => Route(instrumentId).SendCC(trackId, instrumentId, controller, value);

    /// <summary>Only the sampler prepares ahead, and only for its own instruments.</summary>
    public void WarmUp(IReadOnlyList<ScheduledEvent> events)
        => _sfz.WarmUp(events.Where(e => Route(e.Track.InstrumentId) == _sfz).ToList());

    public void NoteOnWithSound(int trackId, string instrumentId, int midiNote, float velocity, DrumStepSound sound)
    {
        // Any other engine gets a plain NoteOn with the default articulation and duration, and the
        // per-step sound is dropped.
        if (Route(instrumentId) == _kiwipulse) _kiwipulse.NoteOnWithSound(trackId, instrumentId, midiNote, velocity, sound);
        else NoteOn(trackId, instrumentId, midiNote, velocity);
    }

    /// <summary>
    /// For the drum engine, whose output is not an IInstrumentCapabilities, the cast yields null
    /// and the list comes back empty.
    /// </summary>
    public IReadOnlyList<DrumSound> GetDrumMapping(string instrumentId) => Capabilities(instrumentId)?.GetDrumMapping(instrumentId) ?? [];

    public IReadOnlyList<InstrumentParameter> GetParameters(string instrumentId) => Capabilities(instrumentId)?.GetParameters(instrumentId) ?? [];

    /// <summary>
    /// Null here means no key range is reported, for example for a "kiwipulse:" id.
    /// </summary>
    public (int Min, int Max)? GetKeyRange(string instrumentId) => Capabilities(instrumentId)?.GetKeyRange(instrumentId);

    /// <summary>
    /// A new empty set is built on each call when the engine has no capabilities.
    /// </summary>
    public IReadOnlySet<Articulation> GetSupportedArticulations(Track track)
        => Capabilities(track.InstrumentId)?.GetSupportedArticulations(track) ?? new HashSet<Articulation>();

    public IReadOnlyDictionary<Articulation, int> GetKeyswitchMap(Track track)
        => Capabilities(track.InstrumentId)?.GetKeyswitchMap(track) ?? new Dictionary<Articulation, int>();

    public bool HasConfigurableKeyswitches(Track track) => Capabilities(track.InstrumentId)?.HasConfigurableKeyswitches(track) ?? false;

    /// <summary>
    /// With no capabilities the mapping is silently ignored, so nothing is stored for the drum
    /// engine.
    /// </summary>
    public void SetKeyswitchMap(Track track, IReadOnlyDictionary<Articulation, int> mappings, int defaultKeyswitch)
        => Capabilities(track.InstrumentId)?.SetKeyswitchMap(track, mappings, defaultKeyswitch);

    public void SaveKeyswitchMap(Track track) => Capabilities(track.InstrumentId)?.SaveKeyswitchMap(track);

    public string? GetInstrumentDisplayName(Track track) => Capabilities(track.InstrumentId)?.GetInstrumentDisplayName(track);

    /// <summary>
    /// This takes a native track id rather than an instrument id, so it always asks the VST3
    /// output.
    /// </summary>
    public IReadOnlyList<PluginKeyswitch> GetPluginReportedKeyswitches(int nativeTrackId) => _vst3.GetPluginReportedKeyswitches(nativeTrackId);
}
