using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Audio;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;
using Track = Tortarix.Sequencer.Model.Track;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The editor header's instrument chooser: shows the track's instrument and opens the
/// <see cref="InstrumentNavigator"/> in a flyout. A pick (or a recent instrument with its saved
/// plug-in state) is assigned to the track and loaded. The flyout also carries the track's
/// generated-MIDI routing row when a routing service is given, and a keyswitch button opens the
/// <see cref="KeyswitchConfigDialog"/> for instruments whose keyswitches can be configured.
/// </summary>
internal sealed class InstrumentNavigatorButton : StackPanel
{
    private readonly IInstrumentLibrary _library;
    private readonly IInstrumentLoader _loader;
    private readonly ProjectService _projects;
    private readonly Func<Track?> _track;
    private readonly IInstrumentCapabilities? _capabilities;
    private readonly GeneratedMidiRoutingService? _routing;
    private readonly InstrumentNavigator _navigator;
    private readonly StackPanel _flyoutContent;
    private readonly Flyout _flyout;
    private readonly Button _button;
    private readonly Button _keyswitchButton;

    public InstrumentNavigatorButton(
        IInstrumentLibrary library,
        IInstrumentLoader loader,
        ProjectService projects,
        Func<Track?> track,
        TrackType trackType,
        IInstrumentCapabilities? capabilities = null,
        GeneratedMidiRoutingService? routing = null)
    {
        _library = library;
        _loader = loader;
        _projects = projects;
        _track = track;
        _capabilities = capabilities;
        _routing = routing;
        Orientation = Orientation.Horizontal;
        Spacing = 4;

        _navigator = new InstrumentNavigator(library, trackType);
        _navigator.InstrumentSelected += info => Assign(info, null);
        _navigator.RecentSelected += (info, state) => Assign(info, state);
        _flyoutContent = new StackPanel { Spacing = 6, Children = { _navigator } };
        _flyout = new Flyout { Content = _flyoutContent, Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The Fluent presenter stops at FlyoutThemeMaxWidth (456 px); the navigator needs its own width.
        _flyout.Opening += (_, _) =>
        {
            if (_flyoutContent.Parent is FlyoutPresenter presenter)
                presenter.MaxWidth = double.PositiveInfinity;
        };
        _flyout.Opened += (_, _) =>
        {
            _navigator.OnOpened();
            _navigator.SelectById(_track()?.InstrumentId);
            _navigator.FocusSearch();
        };

        _button = new Button
        {
            Padding = new Thickness(10, 4),
            FontSize = KiwiStyle.FontSmall,
            CornerRadius = new CornerRadius(KiwiStyle.ButtonRadius),
            Background = Brush.Parse(KiwiPalette.Active.Surface),
            Foreground = Brush.Parse(KiwiPalette.Active.TextPrimary),
            Focusable = false,
            Flyout = _flyout,
        };
        ToolTip.SetTip(_button, "Choose the instrument this track plays");

        _keyswitchButton = new Button
        {
            Content = "Keyswitches…",
            Padding = new Thickness(8, 4),
            FontSize = KiwiStyle.FontTiny,
            CornerRadius = new CornerRadius(KiwiStyle.ButtonRadius),
            Focusable = false,
            IsVisible = false,
        };
        _keyswitchButton.Click += (_, _) => OpenKeyswitches();

        Children.Add(_button);
        Children.Add(_keyswitchButton);
        SyncToTrack(null);
    }

    /// <summary>Raised after a picked instrument is assigned to the track and loaded.</summary>
    public event Action<Track>? InstrumentAssigned;

    /// <summary>Shows the track's instrument (or the call to pick one) and its routing row.</summary>
    public void SyncToTrack(Track? track)
    {
        var info = track?.InstrumentId is { } id ? _library.GetAll().FirstOrDefault(i => i.Id == id) : null;
        string name = info?.Name ?? track?.PluginName ?? (track?.InstrumentId is null ? "Choose instrument" : track.InstrumentId);
        _button.Content = name + "  ▾";
        _keyswitchButton.IsVisible = track is not null && _capabilities?.HasConfigurableKeyswitches(track) == true;

        // The routing row belongs to one track, so it is rebuilt for each.
        while (_flyoutContent.Children.Count > 1) _flyoutContent.Children.RemoveAt(1);
        if (track is not null && _routing is not null)
            _flyoutContent.Children.Add(new GeneratedMidiRoutingStrip(track, _projects, _routing));
    }

    private void Assign(InstrumentInfo info, byte[]? recentState)
    {
        _flyout.Hide();
        if (_track() is not { } track) return;

        // Load unloads by the track's current id before it sets InstrumentId and PluginName.
        _loader.Load(track, info);
        // A recent entry brings back the plug-in's sound as it was saved.
        if (recentState is { Length: > 0 })
            _loader.RestorePluginState(track, recentState);
        _projects.NotifyInstrumentAssigned(track);
        SyncToTrack(track);
        InstrumentAssigned?.Invoke(track);
    }

    private void OpenKeyswitches()
    {
        if (_track() is not { } track || _capabilities is null) return;
        // The capabilities are the editors' MIDI output (the app registers the one router as both),
        // which sounds the audition.
        var dialog = new KeyswitchConfigDialog(track, _capabilities, _capabilities as IMidiOutput);
        if (TopLevel.GetTopLevel(this) is Window owner) dialog.ShowDialog(owner);
        else dialog.Show();
    }
}

/// <summary>The navigator's sections: instruments grouped by family, ordered for each track type.</summary>
internal static class InstrumentSections
{
    private static readonly (string Key, string Label)[] All =
    [
        ("keys", "Keys"),
        ("synth", "Synths"),
        ("bass", "Bass"),
        ("guitar", "Guitars"),
        ("strings", "Strings & Ensembles"),
        ("brass", "Brass"),
        ("winds", "Woodwinds"),
        ("world", "World"),
        ("percussion", "Percussion & FX"),
        ("drums", "Drum Kits"),
        ("other", "Other"),
    ];

    public static string KeyFor(InstrumentInfo info)
    {
        if (info.DrumKit is not null) return "drums";
        return info.MidiFamily switch
        {
            GeneralMidiFamily.Piano or GeneralMidiFamily.ChromaticPercussion or GeneralMidiFamily.Organ => "keys",
            GeneralMidiFamily.SynthLead or GeneralMidiFamily.SynthPad or GeneralMidiFamily.SynthEffects => "synth",
            GeneralMidiFamily.Bass => "bass",
            GeneralMidiFamily.Guitar => "guitar",
            GeneralMidiFamily.Strings or GeneralMidiFamily.Ensemble => "strings",
            GeneralMidiFamily.Brass => "brass",
            GeneralMidiFamily.Reed or GeneralMidiFamily.Pipe => "winds",
            GeneralMidiFamily.Ethnic => "world",
            GeneralMidiFamily.Percussive or GeneralMidiFamily.SoundEffects => "percussion",
            GeneralMidiFamily.Drums => "drums",
            // A built-in synth without a family is still a synth.
            _ => info.FormatType == InstrumentFormatType.Synth ? "synth" : "other",
        };
    }

    /// <summary>Every section key, the ones the track type plays first.</summary>
    public static IReadOnlyList<string> OrderedFor(TrackType type)
    {
        string[] first = type switch
        {
            TrackType.Drums => ["drums", "percussion"],
            TrackType.Guitar => ["guitar", "bass"],
            TrackType.Wind => ["winds", "brass"],
            TrackType.BowedStrings => ["strings"],
            _ => [],
        };
        return [.. first.Concat(All.Select(s => s.Key).Except(first))];
    }

    public static string LabelFor(string key) =>
        All.FirstOrDefault(s => s.Key == key).Label ?? key;
}

/// <summary>Which instruments an editor can play: the rest go to the navigator's "Other instruments".</summary>
internal static class InstrumentCompatibility
{
    /// <summary>The instruments that suit the track type, and the others.</summary>
    public static (IReadOnlyList<InstrumentInfo> Allowed, IReadOnlyList<InstrumentInfo> Other) Filter(
        TrackType type, IReadOnlyList<InstrumentInfo> instruments)
    {
        var allowed = instruments.Where(i => Suits(type, InstrumentSections.KeyFor(i))).ToList();
        return (allowed, instruments.Except(allowed).ToList());
    }

    private static bool Suits(TrackType type, string section) => type switch
    {
        TrackType.Drums => section is "drums" or "percussion",
        TrackType.Guitar => section is "guitar" or "bass",
        TrackType.Wind => section is "winds" or "brass",
        TrackType.BowedStrings => section is "strings",
        // Every pitched instrument suits a melodic line; a drum kit needs the drum editor.
        _ => section is not "drums",
    };
}

/// <summary>A starred instrument: its id, the name shown, and the plug-in name for VST3 instruments.</summary>
internal sealed record FavoriteInstrument(string InstrumentId, string Name, string? PluginName);

/// <summary>
/// The user's starred instruments, this machine's bookmarks, kept in
/// <c>instrument-favorites.json</c> under LocalAppData (the name is this store's choice).
/// </summary>
internal static class FavoriteInstrumentStore
{
    private static readonly string FilePath = Path.Combine(AppPaths.LocalAppData, "instrument-favorites.json");

    private static List<FavoriteInstrument>? _cached;

    public static IReadOnlyList<FavoriteInstrument> Load()
    {
        if (_cached is not null) return _cached;
        try
        {
            _cached = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<FavoriteInstrument>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception ex)
        {
            Logger.Error($"FavoriteInstrumentStore.Load failed: {ex.Message}");
            _cached = [];
        }
        return _cached;
    }

    /// <summary>Stars the instrument, or unstars it when it is already starred.</summary>
    public static void Toggle(string instrumentId, string name, string? pluginName)
    {
        Load();
        if (_cached!.RemoveAll(f => f.InstrumentId == instrumentId) == 0)
            _cached.Add(new FavoriteInstrument(instrumentId, name, pluginName));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_cached, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Logger.Error($"FavoriteInstrumentStore.Save failed: {ex.Message}");
        }
    }
}
