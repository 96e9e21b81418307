using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Tortarix.Catalog.Instruments;
using Tortarix.Catalog.Instruments.Models;
using Tortarix.Catalog.Utils;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.UI.Core.Controls;

namespace Tortarix.UI.Library.Catalog;

/// <summary>
/// Drives the "Get Instruments" view: lists the catalog's packages, filters them by category and
/// search text, shows the selected one's details and installs it.
/// </summary>
public sealed class CatalogBrowserController
{
    /// <summary>
    /// This is always item 0 of the category list, and it means no category filter.
    /// </summary>
    private const string AllCategories = "All";

    private readonly IInstrumentLibrary _library;
    private readonly IPackageManager _packages;
    private readonly Action _rescan;
    private readonly CatalogBrowserView _view;
    private string[] _categories = [AllCategories];
    private List<CatalogItemVm> _items = [];
    private Uri? _sourceLink;

    public CatalogBrowserController(CatalogBrowserView view, Action rescan, IPackageManager packages, IInstrumentLibrary library)
    {
        _view = view;
        _rescan = rescan;
        _packages = packages;
        _library = library;
        Get<KiwiPromptInput>("CatalogSearchBox").TextChangedEvent += ApplyFilter;
        Get<KiwiToggleGroup>("CategoryFilter").SelectionChanged += _ => ApplyFilter();
        // Not awaited. LoadCatalogAsync catches its expected failures and shows them in the status
        // line.
        _ = LoadCatalogAsync();
    }

    public void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => ShowDetails(Selected);

    public async void OnAction(object sender, RoutedEventArgs e)
    {
        // Nothing happens when nothing is selected or the selection is already installed.
        if (Selected is not { IsInstalled: false } item) return;
        var button = Get<Button>("CatalogActionButton");
        var bar = Get<ProgressBar>("CatalogDownloadProgress");
        button.IsEnabled = false;
        bar.Value = 0;
        bar.IsVisible = true;
        Status($"Downloading {item.Name}…");
        try
        {
            var progress = new Progress<KitDownloadProgress>(p =>
                bar.Value = p.TotalBytes > 0 ? 100.0 * p.BytesReceived / p.TotalBytes : 0);
            await _packages.InstallAsync(new PendingPackage(item.Entry), progress);
            // The library is rescanned before MarkInstalled, so the new package counts as
            // installed.
            _library.Rescan();
            _rescan();
            MarkInstalled();
            Status($"{item.Name} is installed.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
        {
            Logger.Warn($"Install of '{item.Entry.Id}' failed: {ex.Message}");
            Status($"Install failed: {ex.Message}");
        }
        finally
        {
            bar.IsVisible = false;
            // The status message stays. ShowDetails also re-enables the button according to the
            // installed state.
            ShowDetails(Selected, keepStatus: true);
        }
    }

    public void OnSourceLinkPressed()
    {
        if (_sourceLink is not null)
            TopLevel.GetTopLevel(_view)?.Launcher.LaunchUriAsync(_sourceLink);
    }

    private CatalogItemVm? Selected => Get<ListBox>("CatalogList").SelectedItem as CatalogItemVm;

    /// <summary>
    /// The result is asserted non-null, so every name used must exist in the view.
    /// </summary>
    private T Get<T>(string name) where T : Control => _view.FindControl<T>(name)!;

    private async Task LoadCatalogAsync()
    {
        Status("Loading catalog…");
        try
        {
            var catalog = await _packages.GetCatalogAsync();
            // Items and controls are only touched on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _items = [.. catalog.Select(entry => new CatalogItemVm(entry))];
                MarkInstalled();
                // The order must stay: "All" first, then the distinct non-empty categories sorted.
                // The toggle group's index points into this array.
                _categories = [AllCategories, .. catalog.Select(c => c.Category).Where(c => c.Length > 0).Distinct().Order()];
                var filter = Get<KiwiToggleGroup>("CategoryFilter");
                filter.SetItems(_categories);
                filter.SelectedIndex = 0;
                ApplyFilter();
                Status(_items.Count == 0 ? "The catalog is empty." : "");
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Logger.Warn($"Catalog could not be loaded: {ex.Message}");
            await Dispatcher.UIThread.InvokeAsync(() => Status("The catalog could not be reached."));
        }
    }

    private void MarkInstalled()
    {
        var installed = _library.GetAll().Select(i => i.Id).ToHashSet();
        foreach (var item in _items)
            item.IsInstalled = installed.Contains(item.Entry.Id);
    }

    private void ApplyFilter()
    {
        var search = Get<KiwiPromptInput>("CatalogSearchBox").Text.Trim();
        var index = Get<KiwiToggleGroup>("CategoryFilter").SelectedIndex;
        // Index 0 or an index outside the array means every category.
        var category = index > 0 && index < _categories.Length ? _categories[index] : null;
        var list = Get<ListBox>("CatalogList");
        list.ItemsSource = _items
            .Where(i => category is null || i.Entry.Category == category)
            .Where(i => search.Length == 0
                        || i.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                        || i.Vendor.Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Replacing the items can change the selection, so the details are shown again and the
        // status is cleared.
        ShowDetails(Selected);
    }

    private void ShowDetails(CatalogItemVm? item, bool keepStatus = false)
    {
        var entry = item?.Entry;
        Get<TextBlock>("CatalogDescriptionText").Text = entry?.Description ?? "";
        Get<TextBlock>("CatalogAttributionText").Text = entry?.Attribution ?? "";
        Get<TextBlock>("CatalogLicenseText").Text = entry is null ? "" : $"License: {entry.License}";
        // The catalog has no source field; a web address in the attribution serves as the link.
        var url = entry is null ? null : Regex.Match(entry.Attribution, @"https?://\S+").Value;
        _sourceLink = string.IsNullOrEmpty(url) ? null : new Uri(url);
        var link = Get<TextBlock>("CatalogSourceLink");
        link.Text = _sourceLink is null ? "" : "View source";
        link.IsVisible = _sourceLink is not null;
        var button = Get<Button>("CatalogActionButton");
        button.Content = item?.IsInstalled == true ? "Installed" : "Install";
        button.IsEnabled = item is { IsInstalled: false };
        if (!keepStatus) Status("");
    }

    private void Status(string text) => Get<TextBlock>("CatalogStatusText").Text = text;
}
