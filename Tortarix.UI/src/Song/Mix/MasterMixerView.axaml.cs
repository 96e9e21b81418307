/*
 * Drives the master mixer screen. The view models read and edit track volume, pan, mute, solo and
 * equalizer macros, plus master volume and master equalizer. Each effect edit is saved in the
 * project, and it reaches the audio engine either through the master effect call or, for a track,
 * only when that track's native id is above zero. Metering is reference-counted: IsActive takes or
 * releases a token, and the first token starts a 33 ms timer that polls native meters into
 * reusable snapshots keyed by native track id. The flyout commits track effect edits the same way
 * and then calls back so the view can refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using Tortarix.Audio.Effects;
using Tortarix.Core;
using Tortarix.Core.Effects;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Song.Mix;

/// <summary>
/// What the master mixer tab and the track mixer overlay share: the track list, the selection,
/// volume, mute and solo, and the master effects.
/// </summary>
internal abstract class MixerViewModelBase : ViewModelBase, IMessageReceiver
{
    protected readonly CompositionService _compositionService;
    protected readonly AudioEffectService _effectService;
    protected readonly ProjectService _projectService;
    private Track? _selectedTrack;
    /// <summary>
    /// A private copy of the project's track list, taken at construction and again on refresh;
    /// later changes to the project list only appear here after a ProjectLoaded or TrackListChanged
    /// message.
    /// </summary>
    protected List<Track> _tracks;

    protected MixerViewModelBase(ProjectService projectService, CompositionService compositionService, AudioEffectService effectService)
    {
        _projectService = projectService;
        _compositionService = compositionService;
        _effectService = effectService;

        _tracks = new List<Track>(projectService.Project.Tracks);
        _selectedTrack = compositionService.CurrentTrack;
    }

    public MasterEffectStore MasterEffects => _projectService.Project.MasterEffects;
    public AudioEffectService EffectService => _effectService;
    public CompositionService CompositionService => _compositionService;
    public IReadOnlyList<Track> Tracks => _tracks;

    public Track? SelectedTrack
    {
        get => _selectedTrack;
        private set => Set(ref _selectedTrack, value);
    }

    /// <summary>
    /// TrackChanged sets SelectedTrack directly instead of going through SelectTrack, so
    /// CompositionService.SelectTrack is not called back. InstrumentAssigned only raises a Tracks
    /// change, so bindings re-read the same list.
    /// </summary>
    public virtual void Receive(IMessageBus bus)
    {
        bus.Subscribe<ProjectLoadedMessage>(_ => RefreshTracks());
        bus.Subscribe<TrackListChangedMessage>(_ => RefreshTracks());
        bus.Subscribe<TrackChangedMessage>(m => { SelectedTrack = m.Track; });
        bus.Subscribe<InstrumentAssignedMessage>(_ => OnPropertyChanged(nameof(Tracks)));
    }

    /// <summary>
    /// The local selection is updated first, then the composition service is told.
    /// </summary>
    public void SelectTrack(Track track)
    {
        SelectedTrack = track;
        _compositionService.SelectTrack(track);
    }

    /// <summary>
    /// Gain is clamped to 0..1, so 1.4 is stored as 1 and -0.2 as 0; raising the Tracks change
    /// afterwards is how bound views learn that a per-track value moved.
    /// </summary>
    public void SetVolume(Track track, float gain)
    {
        _projectService.SetTrackVolume(track, Math.Clamp(gain, 0f, 1f));
        OnPropertyChanged(nameof(Tracks));
    }

    public void ToggleMute(Track track)
    {
        // Mute flips the flag on the track itself, while volume and solo go through
        // ProjectService.
        track.Muted = !track.Muted;
        OnPropertyChanged(nameof(Tracks));
    }

    public void ToggleSolo(Track track)
    {
        _projectService.SetTrackSolo(track, !track.Solo);
        OnPropertyChanged(nameof(Tracks));
    }

    private void RefreshTracks()
    {
        _tracks = new List<Track>(_projectService.Project.Tracks);
        SelectedTrack = _compositionService.CurrentTrack;
        OnPropertyChanged(nameof(Tracks));
    }
}

internal sealed class MasterMixerViewModel : MixerViewModelBase
{
    private readonly Tortarix.Audio.Mix.MixHarmonizeService _harmonizeService;
    /// <summary>
    /// Advanced starts switched on.
    /// </summary>
    private bool _advanced = true;
    private bool _harmonizing;
    private string _harmonizeStatus = "";
    private bool _active;
    /// <summary>
    /// Holds the token from Metering.Subscribe while this view model is active, and is null
    /// otherwise.
    /// </summary>
    private IDisposable? _meterSub;

    public MasterMixerViewModel(
        ProjectService projectService,
        CompositionService compositionService,
        AudioEffectService effectService,
        MixMeteringService metering,
        Tortarix.Audio.Mix.MixHarmonizeService harmonizeService)
        : base(projectService, compositionService, effectService)
    {
        Metering = metering;
        _harmonizeService = harmonizeService;
    }

    /// <summary>Live per-track levels and spectrum.</summary>
    public MixMeteringService Metering { get; }

    public bool Advanced
    {
        get => _advanced;
        set => Set(ref _advanced, value);
    }

    /// <summary>Starts metering while active and stops it when inactive.</summary>
    public bool IsActive
    {
        get => _active;
        set
        {
            // The early return means setting the same value twice neither takes a second token nor
            // disposes twice, so each false-to-true-to-false cycle takes and releases exactly one
            // subscription.
            if (_active == value) return;
            _active = value;
            if (value)
            {
                _meterSub = Metering.Subscribe();
            }
            else
            {
                _meterSub?.Dispose();
                _meterSub = null;
            }
        }
    }

    public void ToggleAdvanced() => Advanced = !Advanced;

    public bool Harmonizing { get => _harmonizing; private set => Set(ref _harmonizing, value); }
    public string HarmonizeStatus { get => _harmonizeStatus; private set => Set(ref _harmonizeStatus, value); }

    public async System.Threading.Tasks.Task HarmonizeAsync()
    {
        // A call made while one is already running returns at once, and the finally block clears
        // the flag even when the service throws.
        if (Harmonizing) return;
        Harmonizing = true;
        HarmonizeStatus = "Listening to the mix…";
        try
        {
            // Passes the view model's track copy with the fixed arguments 8 and 40. TracksAffected
            // picks the status: zero gives the no-clashes text, and 3 gives "Cleared space on 3
            // track(s)".
            var r = await _harmonizeService.HarmonizeAsync(_tracks, 8, 40);
            HarmonizeStatus = r.TracksAffected == 0
                ? "No clashes found — play the mix, then try again"
                : $"Cleared space on {r.TracksAffected} track(s)";
            OnPropertyChanged(nameof(Tracks));
        }
        catch (Exception ex)
        {
            HarmonizeStatus = "Harmonize failed — see log";
            // The exception goes to standard error and into the status text; it is not passed on
            // to the caller.
            Console.Error.WriteLine($"Harmonize failed: {ex}");
        }
        finally
        {
            Harmonizing = false;
        }
    }

    public void SetPan(Track track, float pan)
    {
        // Pan is clamped to -1..1, so 1.5 becomes 1.
        _projectService.SetTrackPan(track, Math.Clamp(pan, -1f, 1f));
        OnPropertyChanged(nameof(Tracks));
    }

    public float GetEqMacro(Track track, int macroIndex)
    {
        // macroIndex must be a valid index into the catalog's equalizer macros, or the lookup
        // throws before the track is read. The catalog default is returned when the track has no
        // equalizer settings or lacks the key.
        var def = EffectCatalog.Equalizer.Macros[macroIndex].Default;
        return track.EffectStore.Get(AudioEffectSlot.Equalizer)?.GetParam($"Macro{macroIndex}", def) ?? def;
    }

    public bool IsEqEnabled(Track track) => track.EffectStore.Get(AudioEffectSlot.Equalizer)?.Enabled ?? false;

    public void SetEqMacro(Track track, int macroIndex, float value)
    {
        var current = track.EffectStore.Get(AudioEffectSlot.Equalizer);
        // Copies the stored parameters into a new dictionary rather than editing the stored one.
        // With no stored settings it starts from catalog defaults for every macro, so setting
        // Macro2 to 1.3 on a bare track yields all defaults with Macro2 = 1.
        var parameters = current?.Parameters != null
            ? new Dictionary<string, float>(current.Parameters)
            : DefaultParameters(AudioEffectSlot.Equalizer);
        parameters[$"Macro{macroIndex}"] = Math.Clamp(value, 0f, 1f);

        // Enabled is forced to true, so moving any macro switches the track equalizer on while
        // keeping its preset name.
        var settings = new AudioEffectSettings
        {
            Slot = AudioEffectSlot.Equalizer,
            Enabled = true,
            PresetName = current?.PresetName ?? "",
            Parameters = parameters
        };
        track.EffectStore.Set(AudioEffectSlot.Equalizer, settings);
        // Tracks without a native id above zero only get the edit stored in the project.
        if (track.NativeTrackId > 0)
        {
            _effectService.ApplyEffect(track.NativeTrackId, AudioEffectSlot.Equalizer, settings);
        }
        OnPropertyChanged(nameof(Tracks));
    }

    public float GetMasterVolume()
    {
        // Master volume is macro 0 of the Volume slot.
        var def = EffectCatalog.Volume.Macros[0].Default;
        return MasterEffects.Get(AudioEffectSlot.Volume)?.GetParam("Macro0", def) ?? def;
    }

    public void SetMasterVolume(float value)
    {
        SetMasterMacro(AudioEffectSlot.Volume, 0, value);
    }

    public float GetMasterEqMacro(int macroIndex)
    {
        var def = EffectCatalog.Equalizer.Macros[macroIndex].Default;
        return MasterEffects.Get(AudioEffectSlot.Equalizer)?.GetParam($"Macro{macroIndex}", def) ?? def;
    }

    public bool IsMasterEqEnabled() => MasterEffects.Get(AudioEffectSlot.Equalizer)?.Enabled ?? false;

    public void SetMasterEqMacro(int macroIndex, float value)
    {
        SetMasterMacro(AudioEffectSlot.Equalizer, macroIndex, value);
    }

    /// <summary>
    /// Builds settings the same way as SetEqMacro, but for the master chain, and always applies
    /// them natively with no id check.
    /// </summary>
    private void SetMasterMacro(AudioEffectSlot slot, int macroIndex, float value)
    {
        var current = MasterEffects.Get(slot);
        var parameters = current?.Parameters != null
            ? new Dictionary<string, float>(current.Parameters)
            : DefaultParameters(slot);
        parameters[$"Macro{macroIndex}"] = Math.Clamp(value, 0f, 1f);

        var settings = new AudioEffectSettings
        {
            Slot = slot,
            Enabled = true,
            PresetName = current?.PresetName ?? "",
            Parameters = parameters
        };
        MasterEffects.Set(slot, settings);
        _effectService.ApplyMasterEffect(slot, settings);
        OnPropertyChanged(nameof(Tracks));
    }

    /// <summary>
    /// Produces one key per catalog macro; a slot with three macros gives Macro0, Macro1 and
    /// Macro2, each with its default value.
    /// </summary>
    private static Dictionary<string, float> DefaultParameters(AudioEffectSlot slot)
    {
        var macros = EffectCatalog.Get(slot).Macros;
        var dict = new Dictionary<string, float>(macros.Count);
        for (var i = 0; i < macros.Count; i++)
        {
            dict[$"Macro{i}"] = macros[i].Default;
        }
        return dict;
    }
}

/// <summary>
/// A mutable level holder that is reused on every poll; Spectrum is allocated once at a fixed
/// length so the host can fill it in place.
/// </summary>
public sealed class TrackMeterSnapshot
{
    public TrackMeterSnapshot(int spectrumBins)
    {
        Spectrum = new float[spectrumBins];
    }

    public float PeakL { get; private set; }
    public float PeakR { get; private set; }
    public float RmsL { get; private set; }
    public float RmsR { get; private set; }
    public float[] Spectrum { get; }

    /// <summary>
    /// Copies only the four levels; the spectrum is written separately by the host.
    /// </summary>
    internal void Update(Tortarix.Audio.Vst3.ChannelMeter meter)
    {
        PeakL = meter.PeakL;
        PeakR = meter.PeakR;
        RmsL = meter.RmsL;
        RmsR = meter.RmsR;
    }

    internal void Clear()
    {
        PeakL = PeakR = RmsL = RmsR = 0f;
        Array.Clear(Spectrum);
    }
}

#pragma warning disable CS0067 // Updated is raised on the polling tick

/// <summary>
/// Polls per-track VU meters and spectrum analyzers on a UI timer, only while at least
/// one subscriber holds a subscription; native metering is switched off otherwise.
/// </summary>
internal sealed class MixMeteringService
{
    /// <summary>
    /// Length of every snapshot's spectrum array, master included.
    /// </summary>
    public const int SpectrumBins = 48;

    private readonly Tortarix.Audio.Vst3.INativeHost _host;
    private readonly ProjectService _projectService;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Snapshots are created the first time a native id is polled and are kept after that; an id
    /// whose meter read fails keeps its entry, zeroed.
    /// </summary>
    private readonly Dictionary<int, TrackMeterSnapshot> _byTrack = new();
    private int _subscribers;

    public TrackMeterSnapshot Master { get; } = new(SpectrumBins);

    public MixMeteringService(Tortarix.Audio.Vst3.INativeHost host, ProjectService projectService)
    {
        _host = host;
        _projectService = projectService;
        // 33 ms gives roughly 30 polls per second, and because DispatcherTimer ticks on the UI
        // dispatcher, Poll runs on the UI thread.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => Poll();
    }

    public IReadOnlyDictionary<int, TrackMeterSnapshot> Tracks => _byTrack;

    public event Action? Updated;

    /// <summary>Starts polling (first subscriber); the returned token stops it when disposed.</summary>
    public IDisposable Subscribe()
    {
        // Only the first subscriber turns native metering on and starts the timer; later
        // subscribers just raise the count.
        if (++_subscribers == 1)
        {
            _host.SetMeteringEnabled(true);
            _timer.Start();
        }
        return new Subscription(this);
    }

    private void Detach()
    {
        // The zero check keeps extra detaches from driving the count negative; the last release
        // stops the timer before turning native metering off.
        if (_subscribers == 0) return;
        if (--_subscribers == 0)
        {
            _timer.Stop();
            _host.SetMeteringEnabled(false);
        }
    }

    /// <summary>Pulls one snapshot immediately.</summary>
    internal void PollOnce() => Poll();

    /// <summary>
    /// Walks the live project tracks and skips ids of zero or below. Each track's snapshot is
    /// filled when the host returns a meter and cleared when it does not. The master follows, then
    /// Updated fires once per poll.
    /// </summary>
    private void Poll()
    {
        foreach (var track in _projectService.Project.Tracks)
        {
            var id = track.NativeTrackId;
            if (id <= 0) continue;
            if (!_byTrack.TryGetValue(id, out var snapshot))
            {
                snapshot = new TrackMeterSnapshot(SpectrumBins);
                _byTrack[id] = snapshot;
            }
            if (_host.GetTrackMeter(id, out var meter))
            {
                snapshot.Update(meter);
                _host.GetTrackSpectrum(id, snapshot.Spectrum);
            }
            else
            {
                // Instance gone (clip deleted / replaced) — don't freeze the last reading
                snapshot.Clear();
            }
        }

        Master.Update(_host.GetMasterMeter());
        _host.GetMasterSpectrum(Master.Spectrum);
        Updated?.Invoke();
    }

    private sealed class Subscription : IDisposable
    {
        /// <summary>
        /// Cleared on Dispose, so a second Dispose does nothing and each token lowers the count
        /// only once.
        /// </summary>
        private MixMeteringService? _owner;

        public Subscription(MixMeteringService owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            _owner?.Detach();
            _owner = null;
        }
    }
}
#pragma warning restore CS0067

/// <summary>
/// Effect-chain flyout for one track that offers only Instrument-level catalog effects and reads
/// and writes that track's effect store.
/// </summary>
internal sealed class TrackEffectsFlyout : EffectChainFlyout
{
    private readonly AudioEffectService _effectService;
    private readonly Track _track;
    private readonly Action _onChanged;

    public TrackEffectsFlyout(Control owner, Track track, AudioEffectService effectService, Action onChanged) : base(owner)
    {
        _track = track;
        _effectService = effectService;
        _onChanged = onChanged;
    }

    protected override string Title => $"{_track.Name} Effects";
    protected override string Subtitle => "Applied across every section of this track";

    protected override IEnumerable<Tortarix.Audio.Effects.EffectDescriptor> Descriptors =>
        Tortarix.Audio.Effects.EffectCatalog.All.Where(d => d.Level == EffectLevel.Instrument);

    protected override AudioEffectSettings? GetSettings(AudioEffectSlot slot) => _track.EffectStore.Get(slot);

    /// <summary>
    /// The settings are stored first, applied natively only for a native id above zero, and the
    /// callback runs last so the caller sees the committed state.
    /// </summary>
    protected override void Commit(AudioEffectSlot slot, AudioEffectSettings settings)
    {
        _track.EffectStore.Set(slot, settings);
        if (_track.NativeTrackId > 0)
        {
            _effectService.ApplyEffect(_track.NativeTrackId, slot, settings);
        }
        _onChanged();
    }
}
