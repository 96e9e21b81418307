/*
 * Creates, tears down and re-creates a track's native instrument, choosing a backend from the
 * instrument's format or from the prefix of the track's instrument id: built-in synths, KiwiSynth
 * engines, VST3 plugins, Kiwipulse kit sessions and, as the fallback, SFZ instruments. A positive
 * NativeTrackId marks a track as loaded, and most other methods skip tracks whose id is zero or
 * below; Kiwipulse kits are the exception and are closed and captured regardless. Load assigns a
 * new instrument, while Activate rebuilds a track from a saved project using its PluginState.
 * CapturePluginStates writes live state back into PluginState for saving. Both load paths end by
 * pushing the track's volume to the native host.
 */
using Tortarix.Audio.Drums;
using Tortarix.Audio.KiwiSynth;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Audio.Sfz;
using Tortarix.Audio.Vst3;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Model;

namespace Tortarix.Audio;

internal sealed class InstrumentLoader : IInstrumentLoader
{
    private readonly KiwiSynthEngineManager _kiwiSynthManager;
    private readonly INativeHost _nativeHost;
    private readonly SfzInstrumentProvider _sfzProvider;
    private readonly Vst3InstrumentProvider _vst3Provider;
    /// <summary>
    /// Kiwipulse sessions are addressed by the Track object itself, not by a native id.
    /// </summary>
    private readonly IKiwipulseHost _kiwipulse;

    public InstrumentLoader(SfzInstrumentProvider sfzProvider, Vst3InstrumentProvider vst3Provider,
        INativeHost nativeHost, KiwiSynthEngineManager kiwiSynthManager, IKiwipulseHost kiwipulse)
    {
        _sfzProvider = sfzProvider;
        _vst3Provider = vst3Provider;
        _nativeHost = nativeHost;
        _kiwiSynthManager = kiwiSynthManager;
        _kiwipulse = kiwipulse;
    }

    /// <summary>
    /// Unloads whatever the track currently holds before assigning the new instrument. PluginState
    /// survives only when the same instrument id is loaded again; switching to another instrument
    /// drops it.
    /// </summary>
    public void Load(Track track, InstrumentInfo instrument)
    {
        Unload(track);
        if (track.InstrumentId != instrument.Id)
        {
            track.PluginState = null;
        }
        track.InstrumentId = instrument.Id;
        track.PluginName = instrument.Name;

        switch (instrument.FormatType)
        {
            case InstrumentFormatType.Synth:
                // Built-in ids carry their synth type after the prefix, so "builtin:tr909" creates
                // synth type "tr909", which is also the only id ApplyDrumMacros acts on.
                if (instrument.Id.StartsWith("builtin:", StringComparison.Ordinal))
                {
                    var builtinType = instrument.Id["builtin:".Length..];
                    track.NativeTrackId = _nativeHost.CreateSynth(builtinType);
                    ApplyDrumMacros(track);
                }
                else
                {
                    track.NativeTrackId = _kiwiSynthManager.CreateEngine();
                    // No preset is loaded into a failed engine (id zero or below) or for the init
                    // id.
                    if (track.NativeTrackId > 0 && instrument.Id != "synth:kiwisynth:init")
                    {
                        _kiwiSynthManager.LoadPreset(track.NativeTrackId, instrument.Id);
                    }
                }
                break;
            case InstrumentFormatType.Vst:
                Logger.Debug($"[Load] Loading VST3 for '{track.Name}': {instrument.Id}");
                // A result of zero or less counts as failure; the log marks it and the gain step
                // below skips it.
                track.NativeTrackId = _vst3Provider.LoadPlugin(instrument.Id);
                Logger.Debug($"[Load] VST3 result for '{track.Name}': NativeTrackId={track.NativeTrackId}{(track.NativeTrackId <= 0 ? " (FAILED)" : "")}");
                break;
            case InstrumentFormatType.Sfz:
                // SFZ tracks take an id from the shared counter rather than from the native host,
                // and the instrument is loaded by id and path through the SFZ provider.
                track.NativeTrackId = Interlocked.Increment(ref _nextVoiceId);
                _sfzProvider.LoadInstrument(instrument.Id, instrument.InstrumentPath);
                break;
            case InstrumentFormatType.Kiwipulse:
                // The kit travels with the track, so the engine is the track's own.
                _kiwipulse.OpenSession(track);
                track.NativeTrackId = _kiwipulse.RenderIdFor(track);
                break;
        }

        // Gain is only set for a track that ended up with a usable id, whatever the backend.
        if (track.NativeTrackId > 0)
        {
            _nativeHost.SetTrackGain(track.NativeTrackId, track.Volume);
        }
    }

    /// <summary>
    /// Kiwipulse sessions are closed before the id check, so a kit session is closed even when the
    /// track has no positive id. For other backends the prefix picks the teardown call; ids
    /// matching none of them, such as SFZ tracks, only have their id reset to zero.
    /// </summary>
    public void Unload(Track track)
    {
        if (track.InstrumentId == null)
        {
            return;
        }

        if (track.InstrumentId.StartsWith("kiwipulse:", StringComparison.Ordinal))
        {
            _kiwipulse.CloseSession(track);
            track.NativeTrackId = 0;
            return;
        }

        if (track.NativeTrackId <= 0)
        {
            return;
        }

        if (track.InstrumentId.StartsWith("builtin:", StringComparison.Ordinal))
        {
            _nativeHost.DestroySynth(track.NativeTrackId);
        }
        else if (track.InstrumentId.StartsWith("synth:", StringComparison.Ordinal))
        {
            _kiwiSynthManager.DestroyEngine(track.NativeTrackId);
        }
        else if (track.InstrumentId.StartsWith("vst3:", StringComparison.Ordinal))
        {
            _vst3Provider.UnloadPlugin(track.NativeTrackId);
        }

        track.NativeTrackId = 0;
    }

    /// <summary>
    /// Only loaded VST3 plugins and KiwiSynth engines count as editable; built-in, SFZ and
    /// Kiwipulse tracks return false.
    /// </summary>
    public bool HasEditableUI(Track track)
    {
        if (track.InstrumentId == null || track.NativeTrackId <= 0)
        {
            return false;
        }
        return track.InstrumentId.StartsWith("vst3:", StringComparison.Ordinal)
            || track.InstrumentId.StartsWith("synth:kiwisynth:", StringComparison.Ordinal);
    }

    /// <summary>
    /// The KiwiSynth editor reports its own size from native code; every other instrument gets a
    /// fixed 900 by 600 default.
    /// </summary>
    public EditorSize GetPreferredEditorSize(Track track)
    {
        if (track.InstrumentId?.StartsWith("synth:kiwisynth:", StringComparison.Ordinal) == true)
        {
            Tortarix.Native.NativeKiwiSynth.EditorPreferredSize(out var w, out var h);
            return new EditorSize(w, h);
        }
        return new EditorSize(900, 600);
    }

    public void ShowPluginUI(Track track, nint ownerHwnd = 0)
    {
        if (!this.HasEditableUI(track))
        {
            Logger.Debug($"[ShowPluginUI] Skipped '{track.Name}' — HasEditableUI=false (InstrumentId='{track.InstrumentId}', NativeTrackId={track.NativeTrackId})");
            return;
        }

        Logger.Debug($"[ShowPluginUI] Opening editor for '{track.Name}' (NativeTrackId={track.NativeTrackId}, ownerHwnd={ownerHwnd})");
        try
        {
            if (track.InstrumentId.StartsWith("synth:kiwisynth:", StringComparison.Ordinal))
            {
                // A track counts as custom when it names a real preset but has no saved state yet;
                // its preset name is then passed to the editor.
                var isCustomSynth = track.InstrumentId != "synth:kiwisynth:init"
                    && (track.PluginState == null || track.PluginState.Length == 0);

                var presetName = isCustomSynth
                    ? _kiwiSynthManager.GetPresetName(track.InstrumentId)
                    : null;
                // If the editor fails to open, the track keeps its preset id and name.
                if (!_kiwiSynthManager.ShowEditor(track.NativeTrackId, ownerHwnd, presetName))
                {
                    Logger.Warn($"[ShowPluginUI] KiwiSynth ShowEditor returned false for '{track.Name}' (NativeTrackId={track.NativeTrackId})");
                    return;
                }
                Logger.Debug($"[ShowPluginUI] KiwiSynth editor opened for '{track.Name}' preset='{presetName ?? "<custom>"}'");

                // Renaming to the init id means a later ActivateKiwiSynth restores from the
                // PluginState that ClosePluginUI captures, instead of loading the preset over the
                // edits.
                if (isCustomSynth)
                {
                    track.InstrumentId = "synth:kiwisynth:init";
                    track.PluginName = "KiwiSynth - Custom";
                }
            }
            else
            {
                _vst3Provider.ShowPluginUI(track.NativeTrackId, ownerHwnd);
                Logger.Debug($"[ShowPluginUI] VST3 editor opened for '{track.Name}'");
            }
        }
        catch (Exception ex)
        {
            // Any exception from opening the editor is logged and swallowed, so the caller sees
            // the same outcome as a skipped open.
            Logger.Fatal($"[ShowPluginUI] CRASH opening editor for '{track.Name}'", ex);
        }
    }

    public void ClosePluginUI(Track track)
    {
        if (track.InstrumentId != null
            && track.InstrumentId.StartsWith("synth:kiwisynth:", StringComparison.Ordinal)
            && track.NativeTrackId > 0)
        {
            // Tearing down the editor hands back the engine's state; a null result leaves the
            // previous PluginState in place.
            var state = _kiwiSynthManager.DestroyEditorAndCaptureState(track.NativeTrackId);
            if (state != null)
            {
                track.PluginState = state;
            }
        }
    }

    public void PumpEditorIdle(Track track)
    {
        if (track.InstrumentId != null
            && track.InstrumentId.StartsWith("synth:kiwisynth:", StringComparison.Ordinal)
            && track.NativeTrackId > 0)
        {
            // Only KiwiSynth editors are pumped here; other instruments are left alone.
            _kiwiSynthManager.PumpEditor(track.NativeTrackId);
        }
    }

    public float GetParameterValue(Track track, int paramIndex)
    {
        if (track.InstrumentId == null
            || !track.InstrumentId.StartsWith("synth:", StringComparison.Ordinal)
            || track.NativeTrackId <= 0)
        {
            return 0f;
        }

        // The raw value is mapped into 0..1 by the parameter's range, which is looked up by index
        // alone rather than per engine. For example MinValue -24, MaxValue 24 and raw 12 give (12
        // + 24) / 48 = 0.75; a zero or inverted range yields 0.
        var raw = _kiwiSynthManager.GetParam(track.NativeTrackId, paramIndex);
        var info = _kiwiSynthManager.GetParamInfo(paramIndex);
        if (info == null)
        {
            return 0f;
        }
        var range = info.MaxValue - info.MinValue;
        return range > 0 ? (raw - info.MinValue) / range : 0f;
    }

    public void SetParameterValue(Track track, int paramIndex, float normalizedValue)
    {
        if (track.InstrumentId == null
            || !track.InstrumentId.StartsWith("synth:", StringComparison.Ordinal)
            || track.NativeTrackId <= 0)
        {
            return;
        }

        var info = _kiwiSynthManager.GetParamInfo(paramIndex);
        if (info == null)
        {
            return;
        }
        // Inverse of GetParameterValue: 0.75 over -24..24 gives -24 + 0.75 * 48 = 12.
        var raw = info.MinValue + normalizedValue * (info.MaxValue - info.MinValue);
        _kiwiSynthManager.SetParam(track.NativeTrackId, paramIndex, raw);
    }

    public void SetDrumMacro(Track track, int midiNote, DrumMacro macro, float normalizedValue)
    {
        if (track.InstrumentId != "builtin:tr909" || track.NativeTrackId <= 0)
        {
            return;
        }

        // The synth maps its own kit order onto slots; the tool still thinks
        // in MIDI notes, so convert at this boundary.
        var slot = DrumSlots.FromMidiNote(midiNote);
        // Input is clamped, so 1.3 is sent as 1 and -0.2 as 0; the macro's enum value serves as
        // the native parameter index.
        _nativeHost.SetDrumParam(track.NativeTrackId, slot, (int)macro, Math.Clamp(normalizedValue, 0f, 1f));
    }

    /// <summary>
    /// Reapplies the tune and length macros saved in the track's drum config to a freshly created
    /// tr909, one slot per voice. Voices whose role has no macro entry are left untouched.
    /// </summary>
    private void ApplyDrumMacros(Track track)
    {
        if (track.InstrumentId != "builtin:tr909" || track.NativeTrackId <= 0)
        {
            return;
        }

        var config = track.GetConfig<Tortarix.Sequencer.Drums.DrumTrackConfig>();
        if (config == null || config.Macros.Count == 0)
        {
            return;
        }

        foreach (var voice in config.Voices)
        {
            if (!config.Macros.TryGetValue(voice.Role, out var macros))
            {
                continue;
            }
            var slot = DrumSlots.FromMidiNote(voice.MidiNote);
            this._nativeHost.SetDrumParam(track.NativeTrackId, slot, (int)DrumMacro.Tune, macros.Tune);
            this._nativeHost.SetDrumParam(track.NativeTrackId, slot, (int)DrumMacro.Length, macros.Length);
        }
    }

    /// <summary>
    /// Only VST3 plugins report a program name; every other instrument returns null.
    /// </summary>
    public string? GetCurrentProgramName(Track track)
    {
        if (track.InstrumentId == null || track.NativeTrackId <= 0)
        {
            return null;
        }

        if (track.InstrumentId.StartsWith("vst3:", StringComparison.Ordinal))
        {
            return _vst3Provider.GetCurrentProgramName(track.NativeTrackId);
        }

        return null;
    }

    /// <summary>
    /// The state is stored on the track before the native call, so it is kept for the next
    /// activation even when the VST3 provider rejects it. Any synth: id reports success without a
    /// result from the engine, and empty state stores nothing and returns false.
    /// </summary>
    public bool RestorePluginState(Track track, byte[] state)
    {
        if (track.InstrumentId == null || track.NativeTrackId <= 0 || state.Length == 0)
        {
            return false;
        }

        if (track.InstrumentId.StartsWith("vst3:", StringComparison.Ordinal))
        {
            track.PluginState = state;
            return _vst3Provider.SetPluginState(track.NativeTrackId, state);
        }

        if (track.InstrumentId.StartsWith("synth:", StringComparison.Ordinal))
        {
            track.PluginState = state;
            _kiwiSynthManager.SetState(track.NativeTrackId, state);
            return true;
        }

        return false;
    }

    public void CapturePluginStates(IReadOnlyList<Track> tracks)
    {
        foreach (var track in tracks)
        {
            // A track with no instrument keeps no state.
            if (track.InstrumentId == null)
            {
                track.PluginState = null;
                continue;
            }

            // The kit is the track's own, captured whether or not the track is
            // currently loaded.
            if (track.InstrumentId.StartsWith("kiwipulse:", StringComparison.Ordinal))
            {
                track.PluginState = CaptureKit(track);
                continue;
            }

            // Past this point only loaded tracks keep state; built-in synths and SFZ instruments
            // reach the final branch and are saved as null.
            if (track.NativeTrackId <= 0)
            {
                track.PluginState = null;
                continue;
            }

            if (track.InstrumentId.StartsWith("vst3:", StringComparison.Ordinal))
            {
                track.PluginState = _vst3Provider.GetPluginState(track.NativeTrackId);
            }
            else if (track.InstrumentId.StartsWith("synth:", StringComparison.Ordinal))
            {
                track.PluginState = _kiwiSynthManager.GetState(track.NativeTrackId);
            }
            else
            {
                track.PluginState = null;
            }
        }
    }

    /// <summary>
    /// Performs the same kit capture as CapturePluginStates but touches only Kiwipulse tracks,
    /// leaving every other track's PluginState as it was.
    /// </summary>
    public void CaptureKiwipulseKits(IReadOnlyList<Track> tracks)
    {
        foreach (var track in tracks)
        {
            if (track.InstrumentId != null
                && track.InstrumentId.StartsWith("kiwipulse:", StringComparison.Ordinal))
            {
                track.PluginState = this.CaptureKit(track);
            }
        }
    }

    private byte[]? CaptureKit(Track track)
    {
        var package = _kiwipulse.SessionFor(track).SavePackage();
        // An empty package is stored as null, so ActivateKiwipulse later opens a fresh session
        // instead of restoring nothing.
        return package.Length > 0 ? package : null;
    }

    /// <summary>
    /// Rebuilds a track from saved state without discarding it.
    /// </summary>
    public void Activate(Track track, IInstrumentLibrary library)
    {
        if (track.Type == TrackType.AudioClip || track.Type == TrackType.Voice)
        {
            // No instrument, no state to restore — the track's own sample does
            // everything Activate would do.
            ActivateAudioClip(track);
            return;
        }

        if (string.IsNullOrEmpty(track.InstrumentId))
        {
            Logger.Debug($"[Activate] Skipped '{track.Name}' — no instrument assigned");
            return;
        }

        // Already loaded: reloading would recreate the synth and wipe any edits
        // made since (knob changes live in the native synth, not the saved
        // state). Callers that want a fresh load deactivate the track first.
        if (track.NativeTrackId > 0)
        {
            Logger.Debug($"[Activate] Skipped '{track.Name}' — already active (NativeTrackId={track.NativeTrackId}, instrument='{track.InstrumentId}')");
            return;
        }

        // Dispatch is by id prefix, and any id matching none of the known prefixes is treated as
        // an SFZ instrument and looked up in the library.
        if (track.InstrumentId.StartsWith("builtin:", StringComparison.Ordinal))
        {
            ActivateBuiltinSynth(track);
        }
        else if (track.InstrumentId.StartsWith("vst3:", StringComparison.Ordinal))
        {
            ActivateVst3(track);
        }
        else if (track.InstrumentId.StartsWith("synth:", StringComparison.Ordinal))
        {
            ActivateKiwiSynth(track);
        }
        else if (track.InstrumentId.StartsWith("kiwipulse:", StringComparison.Ordinal))
        {
            ActivateKiwipulse(track);
        }
        else
        {
            ActivateSfz(track, library);
        }

        // Gain is applied only once activation produced a positive id; the audio-clip path sets
        // its own gain before returning.
        if (track.NativeTrackId > 0)
        {
            _nativeHost.SetTrackGain(track.NativeTrackId, track.Volume);
        }
    }

    /// <summary>
    /// Shared by all loader instances and bumped with Interlocked, so concurrent allocations get
    /// distinct ids; the first id issued is 10001. Audio-clip and SFZ tracks draw from it.
    /// </summary>
    private static int _nextVoiceId = 10000;

    /// Restores the track's saved kit, or opens a fresh one.
    private void ActivateKiwipulse(Track track)
    {
        var saved = track.PluginState;
        if (saved != null && saved.Length > 0)
        {
            this._kiwipulse.RestoreSession(track, saved);
        }
        else
        {
            this._kiwipulse.OpenSession(track);
        }
        // The render id comes from the session either way, so restored and fresh kits are
        // addressed alike.
        track.NativeTrackId = this._kiwipulse.RenderIdFor(track);
    }

    /// Audio-clip tracks have no instrument, but per-track gain still keys off
    /// a positive NativeTrackId. Allocate a plain id here.
    private void ActivateAudioClip(Track track)
    {
        // An existing positive id is kept, so activating again does not allocate a new one.
        if (track.NativeTrackId <= 0)
        {
            track.NativeTrackId = Interlocked.Increment(ref _nextVoiceId);
        }
        this._nativeHost.SetTrackGain(track.NativeTrackId, track.Volume);
    }

    private void ActivateBuiltinSynth(Track track)
    {
        // The non-null assertion relies on Activate having already returned for null or empty ids.
        var builtinType = track.InstrumentId!["builtin:".Length..];
        Logger.Debug($"[Activate] Loading built-in synth for '{track.Name}': {builtinType}");
        track.NativeTrackId = _nativeHost.CreateSynth(builtinType);
        ApplyDrumMacros(track);
        Logger.Debug($"[Activate] Built-in synth result for '{track.Name}': NativeTrackId={track.NativeTrackId}");
    }

    private void ActivateVst3(Track track)
    {
        Logger.Debug($"[Activate] Loading VST3 for '{track.Name}': {track.InstrumentId}");
        track.NativeTrackId = _vst3Provider.LoadPlugin(track.InstrumentId!);
        Logger.Debug($"[Activate] VST3 result for '{track.Name}': NativeTrackId={track.NativeTrackId}{(track.NativeTrackId <= 0 ? " (FAILED)" : "")}");
        // State is only pushed into a plugin that actually loaded.
        if (track.NativeTrackId <= 0)
        {
            return;
        }
        if (track.PluginState != null && track.PluginState.Length > 0)
        {
            Logger.Debug($"[Activate] Restoring plugin state for '{track.Name}': {track.PluginState.Length} bytes");
            _vst3Provider.SetPluginState(track.NativeTrackId, track.PluginState);
        }
        else
        {
            Logger.Debug($"[Activate] No plugin state for '{track.Name}' (PluginState is {(track.PluginState == null ? "null" : $"empty ({track.PluginState.Length}b)")})");
        }
    }

    private void ActivateKiwiSynth(Track track)
    {
        Logger.Debug($"[Activate] Loading KiwiSynth for '{track.Name}': {track.InstrumentId}");
        // Create an engine
        track.NativeTrackId = _kiwiSynthManager.CreateEngine();
        if (track.NativeTrackId > 0)
        {
            // Saved state wins over the preset id, so a restored track keeps its edits instead of
            // resetting to the preset.
            if (track.PluginState != null && track.PluginState.Length > 0)
            {
                // Restore state from saved project
                Logger.Debug($"[Activate] Restoring KiwiSynth state for '{track.Name}': {track.PluginState.Length} bytes");
                _kiwiSynthManager.SetState(track.NativeTrackId, track.PluginState);
            }
            else if (track.InstrumentId != "synth:kiwisynth:init")
            {
                // The bare init slot has no preset behind it, so any other
                // id must actually be loaded or the slot makes no sound.
                _kiwiSynthManager.LoadPreset(track.NativeTrackId, track.InstrumentId);
            }
        }
        Logger.Debug($"[Activate] KiwiSynth result for '{track.Name}': NativeTrackId={track.NativeTrackId}");
    }

    private void ActivateSfz(Track track, IInstrumentLibrary library)
    {
        // The id is allocated before the lookup, so the track counts as loaded even when the
        // library has no matching entry.
        track.NativeTrackId = Interlocked.Increment(ref _nextVoiceId);
        var instrument = library.GetAll().FirstOrDefault(i => i.Id == track.InstrumentId);
        // With no library entry for this id, the id string itself is passed as the path.
        var path = instrument?.InstrumentPath ?? track.InstrumentId;
        Logger.Debug($"[Activate] Loading SFZ for '{track.Name}': id='{track.InstrumentId}' path='{path}' NativeTrackId={track.NativeTrackId}");
        _sfzProvider.LoadInstrument(track.InstrumentId!, path);
    }
}
