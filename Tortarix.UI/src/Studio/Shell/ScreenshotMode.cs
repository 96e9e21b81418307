using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Tortarix.Core;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Studio.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace Tortarix.UI.Studio.Shell;

/// <summary>
/// <c>--screenshot</c>: open a project, let it settle, draw the window to a PNG, and quit.
///
/// This waits out the load and the settle time with real time, then renders the window's visual
/// tree via <see cref="RenderTargetBitmap"/> at the requested scale.
/// </summary>
internal sealed class ScreenshotMode
{
    /// <summary>
    /// These are the defaults when --size or --scale is absent. At 2x the default gives a 3200x1800
    /// pixel image.
    /// </summary>
    private const int DefaultWidth = 1600;
    private const int DefaultHeight = 900;
    private const int DefaultScale = 2;

    private ScreenshotMode(
        string projectPath, string outputPath, int width, int height, int scale, int settleMs,
        ScreenshotRecipe? recipe)
    {
        ProjectPath = projectPath;
        OutputPath = outputPath;
        Width = width;
        Height = height;
        Scale = scale;
        SettleMs = settleMs;
        Recipe = recipe;
    }

    public string ProjectPath { get; }
    public string OutputPath { get; }
    public int Width { get; }
    public int Height { get; }
    public int Scale { get; }
    public int SettleMs { get; }

    /// <summary>Which workspace to open onto before capturing. Null leaves the default startup view.</summary>
    public ScreenshotRecipe? Recipe { get; }

    /// <summary>
    /// Returns null when --screenshot is absent, so a normal launch continues. Bad or missing
    /// options throw instead of falling back.
    /// </summary>
    public static ScreenshotMode? TryParse(string[] args)
    {
        if (args == null || !args.Contains("--screenshot"))
            return null;

        string? project = ValueOf(args, "--project");
        string? output = ValueOf(args, "--out");
        if (project == null || output == null)
            throw new ArgumentException("--screenshot needs --project <file.ksz> and --out <file.png>.");
        if (!File.Exists(project))
            throw new FileNotFoundException($"Project '{project}' not found.", project);

        int width = DefaultWidth;
        int height = DefaultHeight;
        // A size like "1600x900" splits into two parts. Any other shape, or a non-number, is
        // rejected.
        if (ValueOf(args, "--size") is { } size)
        {
            var parts = size.Split('x', StringSplitOptions.TrimEntries);
            if (parts.Length != 2
                || !int.TryParse(parts[0], out width)
                || !int.TryParse(parts[1], out height))
            {
                throw new ArgumentException($"--size must look like 1600x900, got '{size}'.");
            }

            if (width < 1 || height < 1)
                throw new ArgumentException($"--size must be positive, got '{size}'.");
        }

        int scale = DefaultScale;
        if (ValueOf(args, "--scale") is { } scaleText)
        {
            if (!int.TryParse(scaleText, out scale) || scale < 1 || scale > 4)
                throw new ArgumentException($"--scale must be between 1 and 4, got '{scaleText}'.");
        }

        // An unparsable or missing --settle silently becomes 3000 ms. Negative values are not
        // checked here.
        int settle = ValueOf(args, "--settle") is { } settleText
            && int.TryParse(settleText, out int ms) ? ms : 3000;

        ScreenshotRecipe? recipe = null;
        if (ValueOf(args, "--shot") is { } shotName)
        {
            recipe = ScreenshotRecipe.Find(shotName)
                ?? throw new ArgumentException(
                    $"Unknown shot '{shotName}'. Available: {ScreenshotRecipe.Names}.");
        }

        return new ScreenshotMode(project, output, width, height, scale, settle, recipe);
    }

    public async Task RunAsync(IClassicDesktopStyleApplicationLifetime desktop, IServiceProvider services)
    {
        var window = new MainWindow(services, new StartupOpenRecent(ProjectPath))
        {
            // Sizes to a fixed drawing area, and keeps the user's real window geometry out of
            // the picture and out of the settings file.
            WindowState = Avalonia.Controls.WindowState.Normal,
            Width = Width,
            Height = Height,
            RemembersWindowGeometry = false,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen
        };

        desktop.MainWindow = window;
        window.Show();

        // The load is async. Wait for the project to actually land before waiting out the settle time.
        await WaitForProjectAsync(services);
        // The first settle time lets the loaded project lay out before the recipe switches the
        // track and tab.
        await Task.Delay(SettleMs);
        Dispatcher.UIThread.RunJobs(null);

        ApplyRecipe(window, services);

        // The second settle time lets the newly shown workspace render before capture.
        await Task.Delay(SettleMs);
        Dispatcher.UIThread.RunJobs(null);

        // The bounds are in device-independent units and rounded up, so a fractional edge is not
        // cut off.
        int width = (int)Math.Ceiling(window.Bounds.Width);
        int height = (int)Math.Ceiling(window.Bounds.Height);
        if (width < 1 || height < 1)
            throw new InvalidOperationException($"Window measured {width}x{height} — nothing to capture.");

        // The window is drawn stretched over a bitmap Scale times its size, so the same layout
        // renders at higher density. (A bitmap of 96 × Scale DPI is scaled twice on X11.)
        var pixelSize = new PixelSize(width * Scale, height * Scale);
        using var bitmap = new RenderTargetBitmap(pixelSize);
        using (var ctx = bitmap.CreateDrawingContext())
            ctx.DrawRectangle(new Avalonia.Media.VisualBrush(window) { Stretch = Avalonia.Media.Stretch.Fill },
                null, new Rect(0, 0, pixelSize.Width, pixelSize.Height));

        // The parent folder of the output path is created if it doesn't exist. A bare file name
        // has no directory to create.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(OutputPath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        bitmap.Save(OutputPath);

        Logger.Info($"Screenshot written: {OutputPath} " +
                    $"({pixelSize.Width}x{pixelSize.Height} px, {width}x{height} at {Scale}x)");
        // This exits with code 0 only after a successful save. Any exception above skips the
        // shutdown.
        desktop.Shutdown(0);
    }

    /// <summary>
    /// Lands the app in the requested workspace. A shot of the wrong view is silently wrong, so a
    /// recipe that needs a track the project doesn't have is an error, not a fallback.
    /// </summary>
    private void ApplyRecipe(MainWindow window, IServiceProvider services)
    {
        if (Recipe is not { } recipe)
            return;

        if (recipe.Track is { } want)
        {
            var composition = services.GetRequiredService<Tortarix.UI.Core.Services.CompositionService>();
            // The first track of the wanted type is used. The recipe does not say which one to
            // pick when there are several.
            var track = composition.Tracks.FirstOrDefault(t => t.Type == want)
                ?? throw new InvalidOperationException(
                    $"Shot '{recipe.Name}' needs a {want} track and '{Path.GetFileName(ProjectPath)}' " +
                    "has none. Add one to the demo project, or capture a different shot.");

            // The track is selected before the tab is shown, so the editor opens on that track.
            composition.SelectTrack(track);
        }

        window.ShowWorkspaceTab(recipe.WorkspaceTab);
    }

    private async Task WaitForProjectAsync(IServiceProvider services)
    {
        var composition = services.GetRequiredService<Tortarix.UI.Core.Services.CompositionService>();
        // The timeout is four times the settle time, so the default allows 12000 ms for loading.
        long deadline = Environment.TickCount64 + SettleMs * 4;
        while (Environment.TickCount64 < deadline)
        {
            // Pending UI jobs are pumped on each pass so the async load can make progress on the
            // UI thread.
            Dispatcher.UIThread.RunJobs(null);
            if (composition.Tracks.Any())
                return;
            await Task.Delay(50);
        }

        throw new InvalidOperationException(
            $"'{Path.GetFileName(ProjectPath)}' had no tracks after {SettleMs * 4} ms. " +
            "The project failed to load, so there is nothing to capture.");
    }

    /// <summary>
    /// Returns null when the flag is missing or is the last argument. Only the first occurrence of
    /// the flag counts.
    /// </summary>
    private static string? ValueOf(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }
}
