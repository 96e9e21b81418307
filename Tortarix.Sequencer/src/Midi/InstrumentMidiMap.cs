using Tortarix.Sequencer.Drums;

namespace Tortarix.Sequencer.Midi;

/// <summary>
/// Parameter metadata for a plugin instrument.
/// </summary>
/// <param name="Id">Zero-based index of the parameter within the plugin's parameter list.</param>
/// <param name="Label">Human-readable display name (e.g. "Brightness", "Body Tone").</param>
/// <param name="DefaultValue">Suggested initial value in [0, 1].</param>
public record InstrumentParameter(int Id, string Label, float DefaultValue);

/// <summary>
/// Optional capabilities that an <see cref="IMidiOutput"/> implementation may provide beyond the basic
/// note/CC transport contract. Callers that need richer instrument metadata depend on this interface,
/// allowing any output implementation to opt into those features without forcing all implementations
/// to support them.
/// Cast <see cref="IMidiOutput"/> to <see cref="IInstrumentCapabilities"/> to access these members.
/// </summary>
public interface IInstrumentCapabilities
{
    /// <summary>
    /// Drum kit pieces for the given instrument. Every implementer must supply this, since it has
    /// no default body.
    /// </summary>
    IReadOnlyList<DrumSound> GetDrumMapping(string instrumentId);
    /// <summary>
    /// Defaults to an empty list, so an instrument that exposes no parameters can omit this member.
    /// </summary>
    IReadOnlyList<InstrumentParameter> GetParameters(string instrumentId) => [];

    (int Min, int Max)? GetKeyRange(string instrumentId);

    /// <summary>
    /// The set of articulations the instrument on this track can play. Keyswitch lookups and
    /// selectors key on these values.
    /// </summary>
    IReadOnlySet<Articulation> GetSupportedArticulations(Model.Track track);

    /// <summary>
    /// Articulation-to-keyswitch mappings for the instrument on <paramref name="track"/>.
    /// Empty by default.
    /// </summary>
    IReadOnlyDictionary<Articulation, int> GetKeyswitchMap(Model.Track track) =>
        new Dictionary<Articulation, int>();

    /// <summary>
    /// Returns <c>true</c> when the track should expose a per-articulation keyswitch selector.
    /// </summary>
    bool HasConfigurableKeyswitches(Model.Track track) => false;

    /// <summary>
    /// Rebuilds the articulation→keyswitch map for <paramref name="track"/> from the given
    /// mapping dictionary.
    /// </summary>
    void SetKeyswitchMap(Model.Track track, IReadOnlyDictionary<Articulation, int> mappings,
        int defaultKeyswitch) { }

    /// <summary>
    /// Persists the current keyswitch map for <paramref name="track"/> without rebuilding it.
    /// </summary>
    void SaveKeyswitchMap(Model.Track track) { }

    /// <summary>
    /// Returns the instrument's own user-facing name for <paramref name="track"/>
    /// (e.g. a selected patch name), or <c>null</c> if it has nothing to report.
    /// </summary>
    string? GetInstrumentDisplayName(Model.Track track) => null;

    /// <summary>
    /// Returns the plugin's own reported keyswitch list for the given native track slot,
    /// or an empty list if this instrument does not report keyswitches.
    /// </summary>
    IReadOnlyList<PluginKeyswitch> GetPluginReportedKeyswitches(int nativeTrackId) => [];
}

/// <summary>
/// Transport contract for a MIDI output fed by the playback engine. Expression and drum parameters
/// are omitted; they are optional per-instrument capabilities accessed via a cast (see
/// <see cref="IInstrumentCapabilities"/>).
/// </summary>
public interface IMidiOutput
{
    /// <summary>
    /// Identifies the note by track, instrument and pitch only, so it ends the matching sounding
    /// note whatever velocity or articulation started it.
    /// </summary>
    void NoteOff(int trackId, string instrumentId, int midiNote);

    /// <summary>
    /// <paramref name="durationTicks"/> is the note's exact musical duration, for outputs that schedule
    /// releases autonomously.
    /// </summary>
    void NoteOn(int trackId, string instrumentId, int midiNote, float velocity,
        Articulation articulation = Articulation.Sustain, long durationTicks = 0);

    /// <summary>
    /// Takes the signed 14-bit bend value carried by MidiEvent.PitchBend, with zero as centre.
    /// </summary>
    void PitchBend(int trackId, string instrumentId, short value);
    /// <summary>
    /// Controller and value are raw MIDI bytes; data values normally stay within 0..127.
    /// </summary>
    void SendCC(int trackId, string instrumentId, byte controller, byte value);

    /// <summary>
    /// Optional pre-render of the forthcoming events so an autonomous output can pace playback;
    /// a no-op by default.
    /// </summary>
    void WarmUp(IReadOnlyList<Playback.ScheduledEvent> events) { }
}
