/*
 * Forwards sequencer note, CC and pitch-bend calls to the native host, adding articulation
 * keyswitches for plugin instruments. Keyswitch maps live in Vst3KeyswitchConfig under a key built
 * from the instrument id and the plugin's current program name, and that key is cached per native
 * track id. On each note-on the track's map picks a trigger, which is sent only when it differs
 * from the last one sent on that track; then the note goes out with its tick length converted to
 * samples.
 */
using Tortarix.Core;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Audio.Vst3;

public sealed class Vst3MidiOutput : IMidiOutput, IInstrumentCapabilities
{
    /// <summary>
    /// Limits NoteOn debug logging to the first five calls on an instance.
    /// </summary>
    private const int NoteOnLogLimit = 5;

    private readonly INativeHost _host;
    private readonly Vst3KeyswitchConfig _config;
    private readonly TickTiming _timing;
    private readonly Dictionary<int, ArticulationTrigger> _lastTrigger = new();

    private readonly Dictionary<int, string> _keyByTrack = new();

    private int _noteOnLogCount;

    public Vst3MidiOutput(INativeHost host, Vst3KeyswitchConfig config, TickTiming timing)
    {
        _host = host;
        _config = config;
        _timing = timing;
    }

    public IReadOnlySet<Articulation> GetSupportedArticulations(Track track)
        => _config.GetMap(ResolveKey(track)).SupportedArticulations;

    public (int Min, int Max)? GetKeyRange(string instrumentId) => null;

    public IReadOnlyList<DrumSound> GetDrumMapping(string instrumentId)
        => Array.Empty<DrumSound>();

    public bool HasConfigurableKeyswitches(Track track) => true;

    public IReadOnlyDictionary<Articulation, int> GetKeyswitchMap(Track track)
        => _config.GetMap(ResolveKey(track)).Mappings;

    public void SetKeyswitchMap(Track track,
                                IReadOnlyDictionary<Articulation, int> mappings,
                                int defaultKeyswitch)
    {
        string key = ComposeKeyFor(track);
        if (track.NativeTrackId > 0) _keyByTrack[track.NativeTrackId] = key;
        // The caller's mappings are copied into a new dictionary before being stored.
        _config.SetMap(key, new ArticulationMap(new Dictionary<Articulation, int>(mappings), defaultKeyswitch));
        // The key is composed afresh here, so a changed program name is picked up and recached;
        // every track's last trigger is dropped, so the next note on any track resends its switch.
        _lastTrigger.Clear();
    }

    public void SaveKeyswitchMap(Track track) => _config.SaveToDisk(ResolveKey(track));

    public string? GetInstrumentDisplayName(Track track)
        => track.NativeTrackId > 0
            ? _host.GetCurrentProgramName(track.NativeTrackId)
            : null;

    public IReadOnlyList<PluginKeyswitch> GetPluginReportedKeyswitches(int nativeTrackId)
        => _host.GetPluginKeyswitches(nativeTrackId);

    public void NoteOn(int trackId, string instrumentId, int midiNote, float velocity,
                       Articulation articulation = Articulation.Sustain,
                       long durationTicks = 0)
    {
        // The trackId given here serves as the native track id for both key lookup and the host
        // calls.
        var map = _config.GetMap(ResolveKey(trackId, instrumentId));
        if (map.HasTriggers)
        {
            // Falls back to the map's default keyswitch; a negative default means no trigger at
            // all.
            var trigger = map.GetTrigger(articulation)
                          ?? (map.DefaultKeyswitch >= 0 ? new KeyswitchTrigger(map.DefaultKeyswitch) : null);
            if (trigger is not null)
            {
                // A missing entry leaves last null, so the first trigger on a track is always
                // sent.
                _lastTrigger.TryGetValue(trackId, out var last);
                if (!Equals(trigger, last))
                {
                    DispatchTrigger(trackId, trigger);
                    _lastTrigger[trackId] = trigger;
                }
            }
            else
            {
                // Forgetting the last trigger makes the next note that has one send it again.
                _lastTrigger.Remove(trackId);
            }
        }

        if (System.Threading.Interlocked.Increment(ref _noteOnLogCount) <= NoteOnLogLimit)
            Logger.Debug($"[Vst3Output] NoteOn trackId={trackId} note={midiNote} vel={velocity:0.00}");

        int durationSamples = ComputeDurationSamples(durationTicks);
        _host.NoteOn(trackId, midiNote, velocity, durationSamples);
    }

    private int ComputeDurationSamples(long durationTicks)
    {
        // No length or no known sample rate gives 0. Example: if TicksToMs yields 500 ms at 48000
        // Hz, 500 × 48000 / 1000 = 24000 samples; results above int.MaxValue are clamped and
        // fractions are truncated.
        if (durationTicks <= 0L) return 0;
        double sr = _host.GetHostSampleRate();
        if (sr <= 0) return 0;
        double ms = _timing.TicksToMs(durationTicks);
        double samples = ms * sr / 1000.0;
        if (samples > int.MaxValue) return int.MaxValue;
        return (int)samples;
    }

    private void DispatchTrigger(int trackId, ArticulationTrigger trigger)
    {
        Logger.Info($"[Vst3Output] DispatchTrigger trackId={trackId} trigger={trigger}");
        switch (trigger)
        {
            // A keyswitch is a full-velocity note-on followed at once by its note-off. A negative
            // note matches no case here, yet NoteOn still records it as the last trigger.
            case KeyswitchTrigger k when k.Note >= 0:
                _host.NoteOn(trackId, k.Note, 1.0f, durationSamples: 0);
                _host.NoteOff(trackId, k.Note);
                break;

            case CcTrigger c:
                _host.SendCC(trackId, (byte)c.Controller, (byte)c.Value);
                break;

            case ProgramChangeTrigger p:

                Logger.Warn($"[Vst3Output] ProgramChangeTrigger(program={p.Program}) ignored — native host has no program-change path");
                break;
        }
    }

    public void NoteOff(int trackId, string instrumentId, int midiNote) => _host.NoteOff(trackId, midiNote);

    public void SendCC(int trackId, string instrumentId, byte controller, byte value) => _host.SendCC(trackId, controller, value);

    public void PitchBend(int trackId, string instrumentId, short value) => _host.PitchBend(trackId, value);

    private string ResolveKey(Track track)
    {
        string id = track.InstrumentId ?? string.Empty;
        // Tracks without a positive native id skip the cache and use no program name.
        if (track.NativeTrackId <= 0) return Vst3KeyswitchConfig.ComposeKey(id, null);
        return ResolveKey(track.NativeTrackId, id);
    }

    private string ResolveKey(int nativeTrackId, string instrumentId)
    {
        // The first lookup caches the key, so later program changes in the plugin are not seen
        // here until SetKeyswitchMap recomposes it.
        if (_keyByTrack.TryGetValue(nativeTrackId, out var cached)) return cached;
        var program = _host.GetCurrentProgramName(nativeTrackId);
        var key = Vst3KeyswitchConfig.ComposeKey(instrumentId, program);
        _keyByTrack[nativeTrackId] = key;
        return key;
    }

    private string ComposeKeyFor(Track track)
    {
        string id = track.InstrumentId ?? string.Empty;
        string? program = track.NativeTrackId > 0 ? _host.GetCurrentProgramName(track.NativeTrackId) : null;
        return Vst3KeyswitchConfig.ComposeKey(id, program);
    }
}
