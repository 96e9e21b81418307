/*
 * Runs a plugin browser panel. It finds named controls under a root control, fills PluginList from
 * the provider's scanned plugins using a type toggle and search text, and loads a chosen plugin
 * into the current track. A scan starts at construction unless a debugger is attached, and again
 * on rescan; scan progress is posted to the UI thread, and a finished scan rebuilds the list. The
 * search box and the type toggles each update their own filter field and then call ApplyFilters,
 * so the list reflects both filters at once.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Tortarix.Audio;
using Tortarix.Audio.Vst3;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Track = Tortarix.Sequencer.Model.Track;

namespace Tortarix.UI.Library.Plugins;

public sealed class PluginBrowserController
{
    private readonly Func<Track?> _getCurrentTrack;
    private readonly Func<IReadOnlyList<string>> _getExtraScanPaths;
    private readonly Action _onPluginAssigned;
    private readonly Vst3InstrumentProvider _provider;
    private readonly Control _root;
    private string _searchFilter = "";

    /// <summary>
    /// Holds "All", "Instruments" or "Effects"; ApplyFilters treats any value other than the last
    /// two as no type filtering.
    /// </summary>
    private string _typeFilter = "All";

    public PluginBrowserController(Control root, Func<Track?> getCurrentTrack,
        Vst3InstrumentProvider provider, Action onPluginAssigned,
        Func<IReadOnlyList<string>> getExtraScanPaths)
    {
        _root = root;
        _getCurrentTrack = getCurrentTrack;
        _provider = provider;
        _onPluginAssigned = onPluginAssigned;
        _getExtraScanPaths = getExtraScanPaths;
        var searchBox = _root.FindControl<KiwiPromptInput>("PluginSearchBox")!;
        searchBox.TextChangedEvent += () =>
        {
            _searchFilter = searchBox.Text;
            ApplyFilters();
        };
        // The returned task is discarded, so the constructor returns without waiting for the scan.
        if (!System.Diagnostics.Debugger.IsAttached)
            _ = LoadPluginsAsync(false);
    }

    public IReadOnlyList<AvailableInstrument> InstrumentPlugins => _provider.AvailableInstruments;

    public void AssignPlugin(Track track, AvailableInstrument plugin)
    {
        // A track holds one native plugin, so the old one is unloaded before loading; if the new
        // load fails the track keeps no NativeTrackId but keeps its instrument fields.
        if (track.NativeTrackId > 0)
        {
            _provider.UnloadPlugin(track.NativeTrackId);
            track.NativeTrackId = 0;
        }

        var nativeId = _provider.LoadPlugin(plugin.InstrumentId);
        // Only a positive id counts as loaded; otherwise the instrument fields stay as they were
        // and the callback does not fire.
        if (nativeId > 0)
        {
            track.NativeTrackId = nativeId;
            track.InstrumentId = plugin.InstrumentId;
            track.PluginName = plugin.Name;
            _onPluginAssigned();
        }
    }

    public void OnFilterChanged(object? sender, RoutedEventArgs e)
    {
        var filterAll = _root.FindControl<ToggleButton>("FilterAll")!;
        var filterInstruments = _root.FindControl<ToggleButton>("FilterInstruments")!;
        var filterEffects = _root.FindControl<ToggleButton>("FilterEffects")!;

        // The three toggles act as one exclusive group by unchecking the other two in code. A
        // sender that is none of them leaves _typeFilter unchanged but still refreshes the list.
        if (sender == filterAll)
        {
            filterInstruments.IsChecked = false;
            filterEffects.IsChecked = false;
            _typeFilter = "All";
        }
        else if (sender == filterInstruments)
        {
            filterAll.IsChecked = false;
            filterEffects.IsChecked = false;
            _typeFilter = "Instruments";
        }
        else if (sender == filterEffects)
        {
            filterAll.IsChecked = false;
            filterInstruments.IsChecked = false;
            _typeFilter = "Effects";
        }

        ApplyFilters();
    }

    public void OnPluginDoubleTapped(object? sender, TappedEventArgs e)
    {
        var listBox = _root.FindControl<ListBox>("PluginList")!;
        if (listBox.SelectedItem is PluginInfo plugin)
        {
            var track = _getCurrentTrack();
            // Browser entries are matched to instruments by an id formed as "vst3:" plus the Uid,
            // so a Uid of "ABC" matches the id "vst3:ABC". Nothing happens when no instrument
            // matches or there is no current track.
            var inst = _provider.AvailableInstruments.FirstOrDefault(i =>
                i.InstrumentId == $"vst3:{plugin.Uid}");
            if (inst != null && track != null)
                AssignPlugin(track, inst);
        }
    }

    /// <summary>
    /// Uses async void so it can serve as an event handler; code that needs to await the rescan
    /// calls OnRescanPluginsAsync.
    /// </summary>
    public async void OnRescanPlugins(object? sender, RoutedEventArgs e)
    {
        await LoadPluginsAsync(true);
    }

    public Task OnRescanPluginsAsync()
    {
        return LoadPluginsAsync(true);
    }

    public void ShowPluginUI(Track track, nint ownerHwnd = 0)
    {
        // A plugin UI can only be shown for a track with a loaded native plugin; an owner handle
        // of 0 passes no owner window.
        if (track.NativeTrackId > 0)
            _provider.ShowPluginUI(track.NativeTrackId, ownerHwnd);
    }

    private void ApplyFilters()
    {
        var listBox = _root.FindControl<ListBox>("PluginList")!;
        IEnumerable<PluginInfo> filtered = _provider.AllPlugins;

        if (_typeFilter == "Instruments")
            filtered = filtered.Where(p => p.IsInstrument);
        else if (_typeFilter == "Effects")
            filtered = filtered.Where(p => !p.IsInstrument);

        if (!string.IsNullOrWhiteSpace(_searchFilter))
        {
            // The field is copied into a local so the filter lambdas read this value rather than
            // the field.
            var search = _searchFilter;
            filtered = filtered.Where(p =>
                p.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                p.Vendor.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // The list is ordered by vendor and then by name, and ToList hands the list box a fixed
        // snapshot instead of a lazy query.
        listBox.ItemsSource = filtered
            .OrderBy(p => p.Vendor)
            .ThenBy(p => p.Name)
            .ToList();
    }

    private async Task LoadPluginsAsync(bool forceRescan)
    {
        var rescanButton = _root.FindControl<Button>("RescanButton")!;
        // The progress controls may be missing, so they are null-checked; the rescan button is
        // assumed to exist.
        var progressBar = _root.FindControl<ProgressBar>("ScanProgressBar");
        var progressLabel = _root.FindControl<TextBlock>("ScanProgressLabel");
        rescanButton.IsEnabled = false;
        rescanButton.Content = "Scanning...";
        if (progressBar != null)
        {
            progressBar.IsVisible = true;
            progressBar.Value = 0;
        }

        if (progressLabel != null)
        {
            progressLabel.IsVisible = true;
            progressLabel.Text = "Enumerating plugins...";
        }

        try
        {
            var extraPaths = _getExtraScanPaths();
            // An empty list of extra paths is passed as null. The progress callback is marshalled
            // to the UI thread. When current is 0 the label shows the total found; otherwise it
            // shows text such as "3/40  name".
            await _provider.ScanAsync(
                extraPaths.Count > 0 ? extraPaths : null,
                (current, total, name) => Dispatcher.UIThread.Post(() =>
                {
                    if (progressBar != null)
                    {
                        progressBar.Maximum = total;
                        progressBar.Value = current;
                    }

                    if (progressLabel != null)
                        progressLabel.Text = current == 0
                            ? $"Found {total} plugins..."
                            : $"{current}/{total}  {name}";
                }));
            // The list is refreshed only when the scan completes; if ScanAsync throws, the old
            // list stays.
            ApplyFilters();
        }
        finally
        {
            // The finally block re-enables the button and hides the progress controls, whether the
            // scan succeeds or fails.
            rescanButton.Content = "Rescan";
            rescanButton.IsEnabled = true;
            if (progressBar != null) progressBar.IsVisible = false;
            if (progressLabel != null) progressLabel.IsVisible = false;
        }
    }
}
