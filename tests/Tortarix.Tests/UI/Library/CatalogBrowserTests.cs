using Avalonia.Controls;
using Avalonia.Interactivity;
using Tortarix.Audio;
using Tortarix.Catalog.Instruments;
using Tortarix.Catalog.Utils;
using Tortarix.Catalog.Utils.Online;
using Tortarix.Tests.UI.Studio;
using Tortarix.UI.Library.Catalog;
using Xunit;

namespace Tortarix.Tests.UI.Library;

public class CatalogBrowserTests(StandInCatalog catalog) : IClassFixture<StandInCatalog>
{
    [Fact]
    public Task CatalogBrowser_ListsTheStandInPackagesAndInstallsOne() => UiSession.Run(async () =>
    {
        using var audio = new AudioService();
        var library = new InstrumentLibrary(catalog.Options, audio.KiwiSynthManager);
        // One client serves both the package manager and the downloader.
        var http = new HttpClient();
        var packages = new PackageManager(http, catalog.Options, new KitDownloader(new DownloadService(http), new ArchiveExtractor()));
        var rescans = 0;
        var view = new CatalogBrowserView();
        view.Controller = new CatalogBrowserController(view, () => rescans++, packages, library);
        new CatalogBrowserDialog(view).Show();

        var list = view.FindControl<ListBox>("CatalogList")!;
        // The list fills asynchronously, so this polls for up to 200 × 25 ms = 5 s.
        for (var i = 0; list.ItemCount == 0 && i < 200; i++) await Task.Delay(25);
        var item = Assert.IsType<CatalogItemVm>(Assert.Single(list.Items));
        Assert.Equal(("Starter Sine Keys", false), (item.Name, item.IsInstalled));

        list.SelectedIndex = 0;
        var action = view.FindControl<Button>("CatalogActionButton")!;
        action.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The install also completes asynchronously, with the same 5 s limit.
        for (var i = 0; !item.IsInstalled && i < 200; i++) await Task.Delay(25);

        Assert.Contains(library.GetAll(), i => i.Id == item.Entry.Id);
        // The rescan callback runs exactly once per install. Afterwards the button reads Installed
        // and is disabled.
        Assert.Equal((1, "Installed", false), (rescans, action.Content, action.IsEnabled));
    });
}
