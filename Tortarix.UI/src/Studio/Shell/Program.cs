using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using Avalonia.Media;
using Microsoft.Extensions.Configuration;
using Tortarix.Core;
using Logger = Tortarix.Core.Logger;
using Velopack;

namespace Tortarix.UI.Studio.Shell;

public static class Program
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            // EGL first: the default GLX-only choice refuses software GL (Mesa llvmpipe), which
            // left the Session Composer's 3D view blank; Software stays the last fallback.
            .With(new X11PlatformOptions { RenderingMode = [X11RenderingMode.Egl, X11RenderingMode.Glx, X11RenderingMode.Software] })
            // Inter comes from the Avalonia.Fonts.Inter package; no font file ships with the app.
            .WithInterFont()
            .With(new FontManagerOptions
            {
                DefaultFamilyName = "fonts:Inter#Inter"
            })
            .LogToTrace(LogEventLevel.Warning);

    [STAThread]
    public static void Main(string[] args)
    {
        // The data folder comes from the same settings App reads, before the first Logger call
        // fixes the log's folder.
        AppPaths.Initialize(new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings.Development.json", optional: true)
            .Build());

        // This is logged before anything else, so a crash during setup still leaves a trace.
        Logger.Info("Main() entered");

        // The handlers are attached before Velopack and Avalonia start, so failures in either are
        // logged as fatal.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Logger.Fatal($"Unhandled exception (terminating={e.IsTerminating})",
                e.ExceptionObject as Exception);

        TaskScheduler.UnobservedTaskException += (_, e) =>
            Logger.Fatal("Unobserved task exception", e.Exception);

        Logger.Info("Running Velopack");
        // Velopack runs first because it may handle install or update hooks and exit before any UI
        // starts.
        VelopackApp.Build().Run();

        Logger.Info("Building Avalonia app");
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Logger.Fatal("Avalonia lifetime crashed", ex);
            // The exception is rethrown after logging, so the process still fails as it would
            // without the handler.
            throw;
        }
    }
}
