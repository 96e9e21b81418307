using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Dialogs;
using Avalonia.Dialogs.Internal;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Tortarix.CatalogServer;
using Tortarix.UI.Studio.Shell;
using StudioApp = Tortarix.UI.Studio.Shell.App;

namespace Tortarix.Tests.UI.Shell;

/// <summary>
/// Starts the studio as Program does, through <see cref="StudioApp"/>'s own start-up and registrations,
/// in the headless session: a desktop lifetime (never run, so a shutdown only closes the windows
/// and records its code), and appsettings pointing the catalog at the stand-in.
/// </summary>
internal sealed class StudioHost
{
    private StudioHost(ClassicDesktopStyleApplicationLifetime lifetime)
    {
        Lifetime = lifetime;
        lifetime.Exit += (_, e) => ExitCode = e.ApplicationExitCode;
    }

    public ClassicDesktopStyleApplicationLifetime Lifetime { get; }
    public int? ExitCode { get; private set; }

    /// <summary>Runs App's framework start with these arguments and the catalog at <paramref name="catalog"/>.</summary>
    public static StudioHost Start(CatalogStandIn catalog, params string[] args)
    {
        var host = new StudioHost(new ClassicDesktopStyleApplicationLifetime { Args = args });
        var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.Development.json");
        File.WriteAllText(settings, $$"""{ "Catalog": { "Uri": "{{catalog.BaseUri}}" } }""");
        try
        {
            var app = (StudioApp)Application.Current!;
            // The headless session sets up without a desktop lifetime, and Avalonia takes one only
            // before setup: the test hands App the lifetime Program's start would give it.
            typeof(Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .SetValue(app, host.Lifetime);
            app.OnFrameworkInitializationCompleted();
        }
        finally
        {
            File.Delete(settings);
        }
        return host;
    }

    public Task<T> WaitForMainWindow<T>() where T : Window =>
        WaitFor(() => Lifetime.MainWindow is T { IsVisible: true } w ? w : null);

    /// <summary>Answers the next file dialog with <paramref name="path"/>, as a user picks a file.</summary>
    public async Task AnswerFileDialog(string path)
    {
        var chooser = await WaitFor(() => (Lifetime.MainWindow?.OwnedWindows ?? []).SelectMany(w => w.GetVisualDescendants())
            .OfType<ManagedFileChooser>().FirstOrDefault(c => c.DataContext is ManagedFileChooserViewModel));
        var vm = (ManagedFileChooserViewModel)chooser.DataContext!;
        vm.Navigate(Path.GetDirectoryName(path)!, null);
        vm.FileName = Path.GetFileName(path);
        // Picking a listed file answers the dialog; Ok would answer it again with the (empty) selection.
        if (vm.Items.FirstOrDefault(i => i.Path == path) is { } item)
            vm.SelectSingleFile(item);
        else
            vm.Ok();
    }

    private async Task<T> WaitFor<T>(Func<T?> find) where T : class
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(20))
        {
            Dispatcher.UIThread.RunJobs();
            if (find() is { } found) return found;
            if (ExitCode is { } code) throw new InvalidOperationException($"The studio exited with {code}");
        }
        throw new TimeoutException($"No {typeof(T).Name} after 30 s; main window is {Lifetime.MainWindow?.GetType().Name}");
    }
}
