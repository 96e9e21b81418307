using Microsoft.Extensions.Options;
using Tortarix.Audio;
using Tortarix.Catalog;
using Tortarix.Catalog.Instruments;
using Tortarix.Catalog.Instruments.Models;
using Tortarix.Catalog.Utils;
using Tortarix.Catalog.Utils.Online;
using Tortarix.CatalogServer;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Model;
using Tortarix.Tests.Audio;
using Xunit;

namespace Tortarix.Tests.CatalogServer;

/// <summary>Installs instrument packages from the real stand-in, as the catalog browser does.</summary>
public class PackageTests : IDisposable
{
    private readonly CatalogStandIn _server = new(Path.Combine(AppContext.BaseDirectory, "catalog-data"));
    private readonly string _instruments = Directory.CreateTempSubdirectory("tortarix-instruments").FullName;
    private readonly IOptions<CatalogOptions> _options;
    private readonly PackageManager _packages;

    /// <summary>
    /// Without built-in synths the library lists only installed packages, so it starts empty.
    /// </summary>
    private sealed class NoSynth : IKiwiSynthInstrumentSource
    {
        public IReadOnlyList<InstrumentInfo> GetInstruments() => [];
    }

    /// <summary>
    /// Keeps every progress report in order; the last one is checked for completion.
    /// </summary>
    private sealed class Reports : IProgress<KitDownloadProgress>
    {
        public List<KitDownloadProgress> Seen { get; } = [];
        public void Report(KitDownloadProgress value) => Seen.Add(value);
    }

    public PackageTests()
    {
        _options = Options.Create(new CatalogOptions { Uri = _server.BaseUri, InstrumentsPath = _instruments });
        var http = new HttpClient();
        _packages = new PackageManager(http, _options, new KitDownloader(new DownloadService(http), new ArchiveExtractor()));
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_instruments, recursive: true);
    }

    [Fact]
    public async Task TheStarterPackageInstallsAndShowsInTheLibrary()
    {
        var catalog = await _packages.GetCatalogAsync();
        var entry = Assert.Single(catalog);
        Assert.Equal(("Starter Sine Keys", Tier.Free), (entry.Name, entry.Tier));
        Assert.True(entry.PackageSize is > 0 and < 1);
        var library = new InstrumentLibrary(_options, new NoSynth());
        Assert.Empty(library.GetAll());

        var progress = new Reports();
        await _packages.InstallAsync(new PendingPackage(entry), progress);
        // Rescan picks up the folder that the install just wrote.
        library.Rescan();

        var installed = Assert.Single(library.GetByFamily(GeneralMidiFamily.Piano), i => i.Name == "Starter Sine Keys");
        Assert.Equal(InstrumentFormatType.Sfz, installed.FormatType);
        // The final report covers every byte of the package's single file.
        Assert.Equal(entry.Files[0].SizeBytes, progress.Seen[^1].BytesReceived);
        Assert.Equal(progress.Seen[^1].TotalBytes, progress.Seen[^1].BytesReceived);
        Assert.Empty(library.GetByFamily(GeneralMidiFamily.Drums));

        // The installed instrument plays its sample through the SFZ engine.
        var (host, record) = RecordingHost.Create();
        using var audio = new AudioService(host);
        var track = new Track("Keys");
        audio.InstrumentLoader.Load(track, installed);
        audio.MidiOutput.NoteOn(track.NativeTrackId, installed.Id, 64, 0.8f);
        var played = Assert.Single(record.Of("PlaySample"));
        // The loaded index is 1-based, hence the minus one.
        Assert.Equal("sine-c4.wav", Path.GetFileName(record.Loaded[(int)played[1]! - 1]));
    }

    [Fact]
    public async Task AFailedDownloadReportsTheErrorAndLeavesTheFolderAsItWas()
    {
        var entry = (await _packages.GetCatalogAsync())[0];
        await _packages.InstallAsync(new PendingPackage(entry));
        // A snapshot of the instruments tree after one good install.
        var before = Directory.GetFileSystemEntries(_instruments, "*", SearchOption.AllDirectories).Order().ToList();

        var missing = entry with { Id = "no-such-kit", Files = [entry.Files[0] with { Url = "packages/no-such-kit.zip" }] };
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => _packages.InstallAsync(new PendingPackage(missing)));

        Assert.Contains("404", error.Message);
        // A failed install must leave no partial files behind.
        Assert.Equal(before, Directory.GetFileSystemEntries(_instruments, "*", SearchOption.AllDirectories).Order());
        Assert.Single(new InstrumentLibrary(_options, new NoSynth()).GetAll());
    }
}
