/*
 * Connects an instrument library, loader and matcher to a root control's named list boxes and
 * browse button. On construction it fills the built-in list from the library and the recent list
 * from a JSON array of paths stored under the local app data folder. Each load ends in the library
 * loader or a direct track update, followed by the assignment callback. Loads that come from a
 * file path also rewrite the recent file and refresh the recent list.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Tortarix.Audio;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Instruments.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Tortarix.UI.Library.Samples;

/// <summary>
/// Owns the "Browse SFZ Instrument" flow: reading/writing the recent-instruments
/// list, the browse/load actions, and exposing the library + matcher for the
/// composing panel to consult.
/// </summary>
internal sealed class SfzBrowserController
{
    /// <summary>
    /// Cap on stored recent entries; AddToRecent keeps only the newest ten after moving the new
    /// path to the front.
    /// </summary>
    private const int MaxRecent = 10;

    private readonly Func<Track> _getCurrentTrack;
    private readonly InstrumentMatcher _matcher;
    private readonly IInstrumentLoader _loader;
    private readonly IInstrumentLibrary _library;
    private readonly Action<Track> _onInstrumentAssigned;
    private readonly Control _root;

    public SfzBrowserController(Control root, Func<Track> getCurrentTrack, IInstrumentLibrary library,
        IInstrumentLoader loader, Action<Track> onInstrumentAssigned, InstrumentMatcher matcher)
    {
        _root = root;
        _getCurrentTrack = getCurrentTrack;
        _library = library;
        _loader = loader;
        _onInstrumentAssigned = onInstrumentAssigned;
        _matcher = matcher;
        // Both list fills need controls named "BuiltInList" and "RecentList" under the root, since
        // a missing one makes the ItemsSource assignment throw.
        LoadBuiltInList();
        LoadRecentList();
    }

    private static string RecentFilePath =>
        Path.Combine(AppPaths.LocalAppData, "sfz-recent.json");

    public string? FindBestMatch(string instrumentName)
        => _matcher.FindBestMatch(instrumentName);

    public string? FindBestMatch(GeneralMidiFamily family, string? instrumentName)
        => _matcher.FindBestMatch(family, instrumentName, null);

    public IReadOnlyList<InstrumentInfo> GetAvailableInstruments() => _library.GetAll();

    /// <summary>
    /// Loads a library instrument into the currently active track.
    /// </summary>
    public async Task LoadToCurrentTrackAsync(string instrumentId)
    {
        var track = _getCurrentTrack();
        // The button may be absent, in which case loading goes ahead without feedback; the finally
        // block restores its label and enabled state even if the load throws.
        var browseButton = _root.FindControl<Button>("BrowseButton");
        if (browseButton is not null)
        {
            browseButton.IsEnabled = false;
            browseButton.Content = "Loading...";
        }
        try
        {
            await LoadToTrackAsync(track, instrumentId);
        }
        finally
        {
            if (browseButton is not null)
            {
                browseButton.Content = "Browse...";
                browseButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// An id found in the library goes through the loader; any other id is written straight to the
    /// track, with PluginName taken from it as a file name, so "C:\kits\Piano.sfz" gives "Piano"
    /// and the loader is not called. The callback fires in both cases, and the work is synchronous.
    /// </summary>
    public Task LoadToTrackAsync(Track track, string instrumentId)
    {
        var info = _library.GetAll().FirstOrDefault(i => i.Id == instrumentId);
        if (info is not null)
            _loader.Load(track, info);
        else
        {
            track.InstrumentId = instrumentId;
            track.PluginName = Path.GetFileNameWithoutExtension(instrumentId);
        }
        _onInstrumentAssigned(track);
        return Task.CompletedTask;
    }

    public async void OnBrowseAsync()
    {
        var topLevel = TopLevel.GetTopLevel(_root);
        // Nothing happens without a top-level window, and a cancelled picker returns an empty
        // list, which also ends the method.
        if (topLevel is null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open SFZ Instrument",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("SFZ Instrument") { Patterns = ["*.sfz"] }
            ]
        });

        if (files.Count == 0) return;
        await LoadToCurrentTrackByPathAsync(_getCurrentTrack(), files[0].Path.LocalPath);
    }

    public async void OnBuiltInDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The double-tap acts on the list's current selection, not on the sender, and does nothing
        // unless that selection is an InstrumentInfo.
        var listBox = _root.FindControl<ListBox>("BuiltInList")!;
        if (listBox.SelectedItem is InstrumentInfo info)
            await LoadToCurrentTrackAsync(info.Id);
    }

    public async void OnRecentDoubleTapped(object? sender, TappedEventArgs e)
    {
        var listBox = _root.FindControl<ListBox>("RecentList")!;
        if (listBox.SelectedItem is SfzRecentEntry entry)
            await LoadToCurrentTrackByPathAsync(_getCurrentTrack(), entry.FullPath);
    }

    private void AddToRecent(string sfzPath)
    {
        // Re-reads the stored list, drops any case-insensitive copy of the path, puts the path
        // first and trims the list. For example, stored [A, B, C] plus "b" gives [b, A, C].
        var recent = LoadRecent()
            .Where(e => !e.FullPath.Equals(sfzPath, StringComparison.OrdinalIgnoreCase))
            .Prepend(new SfzRecentEntry(sfzPath))
            .Take(MaxRecent)
            .ToList();

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecentFilePath)!);
            // Only the paths are saved, and write failures are ignored, so the on-screen list
            // still updates when the file cannot be written.
            File.WriteAllText(RecentFilePath, JsonSerializer.Serialize(recent.Select(e => e.FullPath)));
        }
        catch { }

        // Posted to the UI dispatcher so the list update happens on the UI thread.
        Dispatcher.UIThread.Post(() =>
            _root.FindControl<ListBox>("RecentList")!.ItemsSource = recent);
    }

    private void LoadBuiltInList()
    {
        _root.FindControl<ListBox>("BuiltInList")!.ItemsSource = _library.GetAll();
    }

    private static List<SfzRecentEntry> LoadRecent()
    {
        try
        {
            // A missing file, malformed JSON or a JSON null each yield an empty list; paths whose
            // files have since vanished are dropped here but stay in the file until the next
            // write.
            if (!File.Exists(RecentFilePath)) return [];
            var paths = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RecentFilePath));
            return paths?.Where(File.Exists).Select(p => new SfzRecentEntry(p)).ToList() ?? [];
        }
        catch { return []; }
    }

    private void LoadRecentList() =>
        _root.FindControl<ListBox>("RecentList")!.ItemsSource = LoadRecent();

    private async Task LoadToCurrentTrackByPathAsync(Track track, string sfzPath)
    {
        // A library instrument is matched by name against the file name, case-insensitively, not
        // by path, so a picked file named like a library entry loads that entry instead.
        var match = _library.GetAll().FirstOrDefault(i =>
            i.Name.Equals(Path.GetFileNameWithoutExtension(sfzPath), StringComparison.OrdinalIgnoreCase));

        if (match is not null)
            await LoadToTrackAsync(track, match.Id);
        else
        {
            // An unmatched file becomes an unlisted SFZ instrument whose id and instrument path
            // are both the file path.
            var adHoc = new InstrumentInfo(
                Id: sfzPath,
                Name: Path.GetFileNameWithoutExtension(sfzPath),
                FormatType: InstrumentFormatType.Sfz,
                InstrumentPath: sfzPath,
                MidiFamily: GeneralMidiFamily.Unknown,
                Vendor: "",
                Category: "",
                License: "",
                Tier: Tier.Free,
                Attribution: "",
                Description: "",
                StarterKit: false,
                Tags: []);
            _loader.Load(track, adHoc);
            _onInstrumentAssigned(track);
        }

        // Runs after either branch, so the path is recorded only if loading did not throw.
        AddToRecent(sfzPath);
    }
}

internal sealed class SfzRecentEntry
{
    public SfzRecentEntry(string fullPath)
    {
        FullPath  = fullPath;
        Name      = Path.GetFileNameWithoutExtension(fullPath);
        // Directory falls back to an empty string when the path has no parent, such as a root
        // path.
        Directory = Path.GetDirectoryName(fullPath) ?? "";
    }

    public string FullPath  { get; }
    public string Name      { get; }
    public string Directory { get; }
}
