/*
 * Starts the desktop app. It builds configuration, registers the app's services in one
 * dependency-injection container, applies the palette-driven theme, and then runs either a
 * screenshot run or the normal startup flow on the UI thread. Normal startup shows a splash, waits
 * for a catalog sync only when no genre files are cached, loads genre profiles and chord
 * progressions, and loads the VST3 cache. It then either offers crash recovery or shows a startup
 * dialog whose closing opens the main window. The static Services provider is the shared state the
 * startup helpers read, so nothing that uses it may run before OnFrameworkInitializationCompleted
 * assigns it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Tortarix.UI.Studio.Shell;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Tortarix.Audio;
using Tortarix.Audio.Effects;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Audio.KiwiSynth;
using Tortarix.Audio.Midi;
using Tortarix.Audio.Mix;
using Tortarix.Audio.Voice;
using Tortarix.Audio.Vst3;
using Tortarix.Catalog;
using Tortarix.Catalog.ArticulationMaps;
using Tortarix.Catalog.Instruments;
using Tortarix.Catalog.MidiGeneration;
using Tortarix.Catalog.Profiles;
using Tortarix.Catalog.Security;
using Tortarix.Catalog.Utils;
using Tortarix.Catalog.Utils.Online;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Projects.Recommendations;
using Tortarix.Catalog.Patterns;
using Tortarix.Genre;
using Tortarix.Genre.Serialization;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Playback;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Arrangement;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments;
using Tortarix.UI.Instruments.Drums;
using Tortarix.UI.Instruments.Drums.Kiwipulse;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Instruments.Voice;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Song.Mix;
using Tortarix.UI.Studio.Projects;
using Tortarix.UI.Studio.Settings;
using Tortarix.UI.Studio.Startup;
using Tortarix.UI.Studio.Updates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Tortarix.UI.Studio.Shell;

public class App : Application
{
    /// <summary>
    /// Assigned once in OnFrameworkInitializationCompleted and copied to Ioc.Provider. It is null
    /// before then, and Build and the startup helpers dereference it with the null-forgiving
    /// operator, so they must not be called earlier.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>
    /// Construct an instance of <typeparamref name="TClass"/>, resolving constructor
    /// arguments from the service provider and filling the remaining parameters with
    /// <paramref name="extraArguments"/>.
    /// </summary>
    public static TClass Build<TClass>(params object[] extraArguments)
        => ActivatorUtilities.CreateInstance<TClass>(Services!, extraArguments);

    /// <summary>
    /// Loading App.axaml here puts its brushes into Resources before
    /// OnFrameworkInitializationCompleted runs; RefreshThemeResources can only recolour brushes
    /// that already exist.
    /// </summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The order matters: configuration, then AppPaths, then service registration, then building
    /// the provider, then theming, and only then the queued startup work that resolves services.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        Logger.Info("OnFrameworkInitializationCompleted entered");
        // Both files are optional, and for a key present in both, the Development file's value
        // wins because it is added later. With neither file present, CatalogOptions keeps its
        // defaults and Updates:Url is null.
        var cfg = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings.Development.json", optional: true)
            .Build();

        AppPaths.Initialize(cfg);
        Logger.Info("AppPaths initialized");

        var desktop = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

        // A null result means a normal launch; a non-null one also chooses the initial arrangement
        // view at the ArrangementModeService registration below. When the lifetime is not a
        // classic desktop one, the parser receives null args.
        var screenshot = ScreenshotMode.TryParse(desktop?.Args);

        var services = new ServiceCollection();
        // Bind only the "Catalog" section.
        services.Configure<CatalogOptions>(cfg.GetSection("Catalog"));

        // A saved instruments folder overrides Catalog.InstrumentsPath for this
        // session (the appsettings file on disk stays the committed default).
        var savedSettings = UserSettingsStore.Load();
        // PostConfigure runs after the section binding, so a non-empty saved path replaces
        // whatever appsettings supplied. A null or empty saved path leaves the bound value
        // untouched.
        if (!string.IsNullOrEmpty(savedSettings.InstrumentsPath))
        {
            services.PostConfigure<CatalogOptions>(opts =>
                opts.InstrumentsPath = savedSettings.InstrumentsPath);
        }

        // One HttpClient is created on first resolution and shared by every consumer that resolves
        // HttpClient. The 120-second timeout applies to each request sent through it.
        services.AddSingleton(_ => new System.Net.Http.HttpClient(new FailedRequestLogger(new CatalogAuthHandler()))
        {
            Timeout = TimeSpan.FromSeconds(120),
        });
        services.AddSingleton<IMessageBus, MessageBus>();
        services.AddSingleton<GenreProfileLibrary>();
        // Resolving IKiwiSynthInstrumentSource goes through AudioService, so the first resolution
        // of InstrumentLibrary also constructs AudioService. Registration order is irrelevant
        // because factories run only when first requested.
        services.AddSingleton(sp => new InstrumentLibrary(
            sp.GetRequiredService<IOptions<CatalogOptions>>(),
            sp.GetRequiredService<IKiwiSynthInstrumentSource>()));
        // Consumers of IInstrumentLibrary see local instruments combined with VST3 ones. Resolving
        // the concrete InstrumentLibrary gives only the local set.
        services.AddSingleton<IInstrumentLibrary>(sp =>
            new CompositeInstrumentLibrary(
                sp.GetRequiredService<InstrumentLibrary>(),
                sp.GetRequiredService<AudioService>().Vst3Provider));
        services.AddSingleton<PatternStore>();
        services.AddCatalog();
        services.AddSingleton<ProfileStore>();
        // Concrete instance resolved as both types.
        services.AddSingleton<IProfileJsonResolver>(sp => sp.GetRequiredService<ProfileStore>());
        services.AddSingleton<CatalogArticulationMapService>();
        services.AddSingleton<LocalArticulationMapService>();
        services.AddSingleton<Tortarix.UI.Harmony.Melody.RecommendationService>();
        services.AddSingleton<IDownloadService, DownloadService>();
        services.AddSingleton<IArchiveExtractor, ArchiveExtractor>();
        services.AddSingleton<IKitDownloader, KitDownloader>();
        services.AddSingleton<IPackageManager, PackageManager>();
        services.AddSingleton<AiPatternService>();
        services.AddSingleton<CatalogMidiGenerationService>();
        services.AddSingleton<MidiPatternImporter>();
        services.AddSingleton<PatternMidiExporter>();
        services.AddSingleton<PatternGeneratorService>();
        Logger.Info("Registering audio services");
        // AudioService is the root for the audio registrations that follow. Each factory reads one
        // of its members once, at first resolution, and the container caches that object for the
        // rest of the session.
        services.AddSingleton<AudioService>();
        services.AddSingleton(sp =>
            sp.GetRequiredService<AudioService>().Sequencer);
        services.AddSingleton(sp =>
            sp.GetRequiredService<AudioService>().Vst3Provider);
        services.AddSingleton(sp =>
            sp.GetRequiredService<AudioService>().InstrumentLoader);
        // This explicit cast, and the one for Host below, throws InvalidCastException at first
        // resolution if the member does not implement the interface.
        services.AddSingleton(sp =>
            (IInstrumentCapabilities)sp.GetRequiredService<AudioService>().MidiOutput);
        services.AddSingleton(sp =>
            new AudioEffectService(sp.GetRequiredService<AudioService>().Host));
        services.AddSingleton(sp =>
            new MidiInputService(sp.GetRequiredService<AudioService>().Host));
        services.AddSingleton(sp =>
            sp.GetRequiredService<AudioService>().Kiwipulse);
        services.AddSingleton(sp =>
            sp.GetRequiredService<AudioService>().KiwiSynthManager);
        // The concrete KiwiSynthManager registration and this interface registration both read the
        // same property of the single AudioService instance.
        services.AddSingleton<IKiwiSynthInstrumentSource>(sp =>
            sp.GetRequiredService<AudioService>().KiwiSynthManager);
        services.AddSingleton<IGeneratedMidiSource>(sp =>
            (IGeneratedMidiSource)sp.GetRequiredService<AudioService>().Host);
        services.AddSingleton<AudioDeviceRecoveryService>();
        services.AddSingleton<InstrumentMatcher>();
        services.AddSingleton<GenreProjectSetup>();
        services.AddSingleton<GhostNoteService>();
        services.AddSingleton<ProjectService>();
        services.AddSingleton<DrumPieceService>();
        services.AddSingleton<KiwipulseKitSync>();
        services.AddSingleton<SectionDataService>();
        services.AddSingleton(sp =>
            new PlaybackEffectService(sp.GetRequiredService<AudioService>().Host));
        services.AddSingleton<SidekickTriggerService>();
        // The screenshot recipe's view wins when present. Otherwise settings are re-read from disk
        // at first resolution, so a mode saved before then is picked up. For example, with no
        // screenshot the mode is UserSettingsStore.Load().ArrangementMode.
        services.AddSingleton(_ => new ArrangementModeService(
            screenshot?.Recipe?.ArrangementView ?? UserSettingsStore.Load().ArrangementMode));
        services.AddSingleton<CompositionService>();
        services.AddSingleton<GenreService>();
        services.AddSingleton<TransportService>();
        services.AddSingleton(sp =>
            new MixMeteringService(
                sp.GetRequiredService<AudioService>().Host,
                sp.GetRequiredService<ProjectService>()));
        services.AddSingleton(sp =>
            new MixHarmonizeService(
                sp.GetRequiredService<AudioService>().Host,
                sp.GetRequiredService<AudioEffectService>(),
                sp.GetRequiredService<IMessageBus>()));
        services.AddSingleton(sp =>
            new RecordingService(
                sp.GetRequiredService<CompositionService>(),
                sp.GetRequiredService<TransportService>(),
                sp.GetRequiredService<MidiInputService>(),
                sp.GetRequiredService<AudioService>().MidiOutput,
                sp.GetRequiredService<IMessageBus>()));
        services.AddSingleton(sp =>
            new GeneratedMidiRoutingService(
                sp.GetRequiredService<CompositionService>(),
                sp.GetRequiredService<SectionDataService>(),
                sp.GetRequiredService<ProjectService>(),
                sp.GetRequiredService<AudioService>().KiwiSynthManager,
                sp.GetRequiredService<IGeneratedMidiSource>(),
                sp.GetRequiredService<AudioService>().MidiOutput,
                sp.GetRequiredService<IMessageBus>()));
        services.AddSingleton<OfflineRenderService>();
        services.AddSingleton<ChordPreviewService>();
        services.AddSingleton<HarmonicChordStripService>();
        services.AddSingleton<InstrumentTrackLoader>();
        services.AddSingleton<GenreDefaultsApplier>();
        services.AddSingleton<InstrumentActivationService>();
        services.AddSingleton<CatalogKeyswitchService>();
        services.AddSingleton<Tortarix.Sequencer.Effects.NoteEffectService>();
        // Bundles six editor-facing services into one object, so an editor takes a single
        // dependency; each member is the same singleton other consumers receive.
        services.AddSingleton(sp => new EditorServices
        {
            Recommendations = sp.GetRequiredService<Tortarix.UI.Harmony.Melody.RecommendationService>(),
            Genre = sp.GetRequiredService<Tortarix.UI.Harmony.Style.GenreService>(),
            ChordStrip = sp.GetRequiredService<Tortarix.UI.Harmony.Chords.HarmonicChordStripService>(),
            ChordPreview = sp.GetRequiredService<Tortarix.UI.Playback.Engine.ChordPreviewService>(),
            GeneratedMidiRouting = sp.GetRequiredService<Tortarix.UI.Playback.Engine.GeneratedMidiRoutingService>(),
            NoteEffects = sp.GetRequiredService<Tortarix.Sequencer.Effects.NoteEffectService>(),
        });
        services.AddSingleton<AppSettingsService>();
        services.AddSingleton<AutoSaveService>();
        services.AddSingleton<GeneratedTrackService>();
        services.AddSingleton<IVoiceEngineFactory, VoiceEngineFactory>();
        services.AddSingleton<IAudioCapture, NativeAudioCapture>();
        services.AddSingleton<VoiceTrackService>();
        services.AddSingleton<SongArrangementService>();
        services.AddSingleton<ArrangeService>();

        // WindowHolder lets the active window be resolved for its StorageProvider.
        services.AddSingleton<WindowHolder>();
        // These factories read WindowHolder.Window each time they are invoked, not at
        // registration. A service built before any window exists therefore still gets the current
        // window when it calls the delegate later.
        services.AddSingleton<Func<Avalonia.Platform.Storage.IStorageProvider?>>(
            sp => () => sp.GetRequiredService<WindowHolder>().Window.StorageProvider);
        services.AddSingleton<Func<Window>>(
            sp => () => sp.GetRequiredService<WindowHolder>().Window);

        services.AddSingleton<ProjectStore>();

        // Optional update feed. Skipped when unset.
        var updateUrl = cfg["Updates:Url"];
        // When this is skipped, no IAppUpdateService exists, and
        // CheckForUpdatesInBackgroundAsync's GetService returns null, so the check does nothing.
        if (!string.IsNullOrEmpty(updateUrl))
            services.AddSingleton<IAppUpdateService>(new AppUpdateService(updateUrl));

        Logger.Info("Building service provider");
        // Building the provider creates no singletons; each one is constructed on its first
        // resolution.
        Services = services.BuildServiceProvider();
        Ioc.Provider = Services;
        Logger.Info("Service provider built");

        // Apply the active palette now (the theme variant follows it) and whenever it changes.
        RefreshThemeResources();
        KiwiPalette.ThemeChanged += RefreshThemeResources;

        Logger.Info("Launching InitializeAsync");
        // Without a classic desktop lifetime, neither the screenshot run nor the normal startup
        // happens.
        if (desktop != null)
        {
            // The work is queued to the dispatcher and not awaited, so this method and the base
            // call finish first. RunScreenshotAsync catches its own failures, and InitializeAsync
            // failures are caught below.
            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (screenshot != null)
                    await RunScreenshotAsync(screenshot, desktop);
                else
                {
                    try
                    {
                        await InitializeAsync(desktop);
                    }
                    catch
                    {
                        // InitializeAsync has logged the failure; the app ends rather than leaving
                        // only the splash open.
                        Environment.ExitCode = 1;
                        // A failed startup ends the process with exit code 1, whatever stage
                        // threw.
                        desktop.Shutdown(1);
                    }
                }
            });
        }
        base.OnFrameworkInitializationCompleted();
        Logger.Info("OnFrameworkInitializationCompleted done");
    }

    /// <summary>
    /// Any exception from the screenshot run is logged as fatal and sets exit code 1. The shutdown
    /// call is skipped when there is no desktop lifetime.
    /// </summary>
    private static async Task RunScreenshotAsync(
        ScreenshotMode screenshot,
        IClassicDesktopStyleApplicationLifetime? desktop)
    {
        try
        {
            await screenshot.RunAsync(desktop, Services!);
        }
        catch (Exception ex)
        {
            Logger.Fatal($"Screenshot run failed: {ex.Message}", ex);
            Environment.ExitCode = 1;
            desktop?.Shutdown(1);
        }
    }

    /// <summary>
    /// Logs the failure with its stack and rethrows, so the dispatcher lambda's catch can shut the
    /// app down.
    /// </summary>
    private static async Task InitializeAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            await InitializeAsyncCore(desktop);
        }
        catch (Exception ex)
        {
            Logger.Fatal("InitializeAsync crashed", ex);
            throw;
        }
    }

    /// <summary>
    /// Drives the splash through fixed progress values of 5, 15, 40, 70 and 90. It ends by leaving
    /// either the main window (recovery) or the startup dialog as desktop.MainWindow, closing the
    /// splash only after the replacement window is shown.
    /// </summary>
    private static async Task InitializeAsyncCore(IClassicDesktopStyleApplicationLifetime desktop)
    {
        Logger.Info("InitializeAsyncCore entered");
        var catalogOptions = Services!.GetRequiredService<IOptions<CatalogOptions>>().Value;
        var genresPath = catalogOptions.ResolvedGenresPath;
        var catalogSync = Services.GetRequiredService<CatalogSyncService>();

        // Startup gate: first run blocks on the catalog sync so the genre picker
        // isn't empty; later launches sync in the background.
        var splash = new Tortarix.UI.Studio.Startup.SplashWindow();
        splash.ReportProgress(5, "Starting up…");
        desktop.MainWindow = splash;
        splash.Show();
        // Each PumpUiAsync after a progress report lets the splash repaint before the next slow
        // step holds the UI thread.
        await PumpUiAsync();

        // Any file at all counts as cached content. A missing folder, or an existing folder with
        // zero files, gives false and forces the blocking sync.
        var hasCachedGenres = Directory.Exists(genresPath)
                              && Directory.EnumerateFiles(genresPath).Any();
        if (!hasCachedGenres)
        {
            splash.ReportProgress(15, "Downloading starter content…");
            await PumpUiAsync();
            Logger.Info("Starting catalog sync (first run, blocking)");
            // If the sync throws, the exception reaches InitializeAsync and the app exits with
            // code 1 rather than opening with no genres.
            await catalogSync.SyncAsync();
            Logger.Info("Catalog sync complete");
        }

        splash.ReportProgress(40, "Loading workspace…");
        await PumpUiAsync();

        var diskStore = new GenreProfileStore(genresPath);
        var chordStore = Services.GetRequiredService<ProfileStore>();
        var library = Services.GetRequiredService<GenreProfileLibrary>();
        // Profiles are loaded from disk using the chord ProfileStore, and the library is filled
        // from the result. The corrupt-file flag is read only after this load.
        var profiles = diskStore.LoadAll(chordStore);
        library.Load(profiles);
        if (diskStore.DiscardedCorruptFiles)
        {
            // Corrupt files were dropped; make the next sync rebuild them.
            catalogSync.InvalidateTimestamp();
        }

        // Derive the chord progression grammar the recommendation engine expects.
        var progressionDefs = Services.GetRequiredService<PatternStore>().LoadChordProgressions();
        if (progressionDefs.Count > 0)
        {
            // Progressions with fewer than two degrees are dropped, and each kept degree list is
            // copied into a new array. For example, [1, 4, 5] is kept and [1] is dropped. If
            // nothing survives, SetChordProgressions is not called.
            var grammar = progressionDefs
                .Where(p => p.Degrees.Length >= 2)
                .Select(p => p.Degrees.ToArray())
                .ToArray();
            if (grammar.Length > 0)
                RecommendationEngine.SetChordProgressions(grammar);
        }

        // Background sync for future launches (never blocks).
        if (hasCachedGenres)
        {
            // Runs only when the blocking sync above did not, so each launch starts exactly one
            // sync. The task is discarded, so nothing here observes a failure from it.
            _ = Task.Run(() => catalogSync.SyncAsync());
        }

        // Best-effort update check; the prompt is surfaced by MainWindow via an
        // app-level message.
        _ = CheckForUpdatesInBackgroundAsync();

        var genres = GenreEntry.FromLibrary(library);
        var keys = KeyEntry.All;
        var recent = RecentProjectStore.Load();

        Logger.Info("Loading VST3 cache");
        splash.ReportProgress(70, "Starting audio engine…");
        await PumpUiAsync();
        var vst3Provider = Services.GetRequiredService<Vst3InstrumentProvider>();
        // The VST3 cache is loaded before any main window exists, so the first instrument lists
        // already include the cached plugins.
        vst3Provider.LoadFromCache();

        var userSettings = UserSettingsStore.Load();
        Logger.Info($"IntroCompleted={userSettings.IntroCompleted}, showing UI");
        splash.ReportProgress(90, "Opening Tortarix…");
        await PumpUiAsync();

        // Crash-recovery branch: offer to restore the recovery snapshot.
        // Discarded recoveries fall through to normal startup.
        if (AutoSaveService.HasRecovery)
        {
            // The recovery file's last write time, in local time, is shown to the user as the
            // snapshot time.
            var when = File.GetLastWriteTime(AutoSaveService.RecoveryPath);
            var prompt = new RecoveryPromptDialog(when);
            // The splash owns the prompt. Only an explicit true restores; false, or a dialog
            // closed without a choice (null), falls through to DiscardRecovery.
            if (await prompt.ShowDialog<bool?>(splash) == true)
            {
                try
                {
                    var recoveryResult = new StartupRecoverProject(AutoSaveService.RecoveryPath);
                    // If MainWindow construction throws, it is logged and rethrown, so the splash
                    // stays open until the outer catch shuts the app down. The return skips the
                    // startup dialog entirely.
                    desktop.MainWindow = new MainWindow(Services, recoveryResult);
                    desktop.MainWindow.Show();
                }
                catch (Exception ex)
                {
                    Logger.Fatal("MainWindow creation crashed (recovery)", ex);
                    throw;
                }
                splash.Close();
                return;
            }
            Services.GetRequiredService<AutoSaveService>().DiscardRecovery();
        }

        // True until a completed intro is recorded in settings.
        var firstLaunch = !userSettings.IntroCompleted;
        var startup = new StartupDialog(genres, keys, recent, firstLaunch, userSettings.ArrangementMode);

        // When the startup window closes, the chosen experience is committed to
        // settings and the main window is opened.
        startup.Closed += (_, _) =>
        {
            try
            {
                if (startup.Experience is { } experience)
                {
                    FirstLaunchDefaults.Apply(userSettings, experience);
                    UserSettingsStore.Save(userSettings);
                }
                desktop.MainWindow = new MainWindow(Services, startup.Result);
                desktop.MainWindow.Show();
            }
            catch (Exception ex)
            {
                Logger.Fatal("MainWindow creation crashed", ex);
                throw;
            }
        };
        // The startup dialog is shown before the splash closes, so at least one window is open
        // throughout the handover.
        desktop.MainWindow = startup;
        startup.Show();
        splash.Close();
    }

    /// <summary>
    /// Yield one dispatcher pass at Background priority so the splash window can
    /// paint the phase change that just happened.
    /// </summary>
    private static async Task PumpUiAsync() =>
        await Dispatcher.UIThread.InvokeAsync(static () => { }, Avalonia.Threading.DispatcherPriority.Background);

    /// <summary>
    /// Probe the release feed and, when an update is available, publish
    /// <see cref="AppUpdateAvailableMessage"/> for MainWindow to surface.
    /// Skipped entirely when no update service is registered.
    /// </summary>
    private static async Task CheckForUpdatesInBackgroundAsync()
    {
        // Every failure, including a throwing update service, ends in the catch below, so the
        // discarded task never faults.
        try
        {
            var svc = Services!.GetService<IAppUpdateService>();
            if (svc is not null && await svc.CheckForUpdateAsync())
            {
                var bus = Services.GetRequiredService<IMessageBus>();
                // Publishing is marshalled to the UI thread, so subscribers such as MainWindow run
                // on the thread that owns the controls.
                await Dispatcher.UIThread.InvokeAsync(() =>
                    bus.Publish(new AppUpdateAvailableMessage()));
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged, at error level. The app keeps running without an update
            // prompt.
            Logger.Error($"Update check failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Update the global Avalonia theme resources from the active
    /// <see cref="KiwiPalette"/> palette. Brushes defined in App.axaml are
    /// recoloured in place; the accent colors and theme variant are written
    /// to the application directly.
    /// </summary>
    private void RefreshThemeResources()
    {
        // Guards against a missing resource dictionary; in that case neither brushes, accent
        // colours nor the theme variant are touched.
        if (Resources is null) return;

        // In-place brush updates.
        SetBrush("ThemeBackgroundBrush", KiwiPalette.Base);
        // Several keys can share one palette colour; for example, the Low and Background brushes
        // both take Base, so they always match after a refresh.
        SetBrush("ThemeControlLowBrush", KiwiPalette.Base);
        SetBrush("ThemeControlMidBrush", KiwiPalette.Surface);
        SetBrush("ThemeControlHighBrush", KiwiPalette.Overlay1);
        SetBrush("ThemeBorderLowBrush", KiwiPalette.Overlay0);
        SetBrush("ThemeBorderMidBrush", KiwiPalette.Overlay0);
        SetBrush("ThemeBorderHighBrush", KiwiPalette.Primary);
        SetBrush("ThemeForegroundBrush", KiwiPalette.Text);

        SetBrush("TextControlBorderBrush", KiwiPalette.Overlay1);
        SetBrush("TextControlBorderBrushPointerOver", KiwiPalette.Good);
        SetBrush("TextControlBorderBrushFocused", KiwiPalette.Primary);
        SetBrush("TextControlBorderBrushDisabled", KiwiPalette.Overlay0);
        SetBrush("ComboBoxBorderBrush", KiwiPalette.Overlay1);
        SetBrush("ComboBoxBorderBrushPointerOver", KiwiPalette.Good);
        SetBrush("ComboBoxBorderBrushFocused", KiwiPalette.Primary);
        SetBrush("ComboBoxBorderBrushPressed", KiwiPalette.Primary);
        SetBrush("ComboBoxBorderBrushDisabled", KiwiPalette.Overlay0);
        SetBrush("CheckBoxCheckBackgroundFillChecked", KiwiPalette.Primary);
        SetBrush("CheckBoxCheckBackgroundFillCheckedPointerOver", KiwiPalette.Good);
        SetBrush("CheckBoxCheckBackgroundFillCheckedPressed", KiwiPalette.Overlay1);
        // Only brushes already present in Resources as SolidColorBrush are recoloured; these are
        // the Fluent keys App.axaml declares.
        SetBrush("ToggleButtonBackgroundChecked", KiwiPalette.Primary);
        SetBrush("ToggleButtonBackgroundCheckedPointerOver", KiwiPalette.Good);
        SetBrush("ToggleButtonBorderBrushChecked", KiwiPalette.Primary);
        SetBrush("ToggleButtonForegroundChecked", KiwiPalette.Crust);
        SetBrush("ButtonBackground", KiwiPalette.Surface);
        SetBrush("ButtonBackgroundPointerOver", KiwiPalette.Overlay0);
        SetBrush("ButtonBackgroundPressed", KiwiPalette.Overlay1);
        SetBrush("ButtonBackgroundDisabled", KiwiPalette.Base);
        SetBrush("ButtonForeground", KiwiPalette.Text);
        SetBrush("ButtonForegroundPointerOver", KiwiPalette.Text);
        SetBrush("ButtonForegroundPressed", KiwiPalette.Text);
        SetBrush("ButtonForegroundDisabled", KiwiPalette.SubText0);
        SetBrush("ButtonBorderBrush", KiwiPalette.Overlay1);
        SetBrush("ButtonBorderBrushPointerOver", KiwiPalette.Primary);
        SetBrush("ButtonBorderBrushPressed", KiwiPalette.Primary);
        SetBrush("ButtonBorderBrushDisabled", KiwiPalette.Overlay0);

        // Theme variant and accent colors, written to the application directly.
        RequestedThemeVariant = KiwiPalette.IsDark ? ThemeVariant.Dark : ThemeVariant.Light;
        // These indexer writes add or replace the entries whether or not App.axaml declared them,
        // unlike SetBrush. Color.Parse throws if a palette string is not a colour it can parse.
        Resources["SystemAccentColor"] = Color.Parse(KiwiPalette.Primary);
        Resources["SystemAccentColorLight1"] = Color.Parse(KiwiPalette.Good);
        Resources["SystemAccentColorLight2"] = Color.Parse(KiwiPalette.Text);
        Resources["SystemAccentColorDark1"] = Color.Parse(KiwiPalette.Overlay1);
        Resources["SystemAccentColorDark2"] = Color.Parse(KiwiPalette.Surface);
    }

    /// <summary>
    /// Mutates the existing brush object instead of replacing the resource, so controls already
    /// holding that brush repaint with the new colour. Missing keys, or values that are not a
    /// SolidColorBrush, are skipped silently.
    /// </summary>
    private void SetBrush(string key, string hex)
    {
        if (Resources.TryGetResource(key, null, out var value) && value is SolidColorBrush brush)
        {
            brush.Color = Color.Parse(hex);
        }
    }
}
