using Avalonia.Threading;
using Tortarix.Core;
using Tortarix.Projects.Serialization;

namespace Tortarix.UI.Studio.Projects;

/// <summary>
/// Writes a crash-recovery snapshot of the open project at a fixed interval. A clean shutdown
/// removes it, so a snapshot found at start-up means the last session ended abnormally.
/// </summary>
internal sealed class AutoSaveService
{
    // Interval and file name are this port's choice: one snapshot a minute, recovery.ksz in the
    // data folder (ProjectStore writes archives only as .ksz).
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly ProjectService _projectService;
    private DispatcherTimer? _timer;

    public AutoSaveService(ProjectService projectService) => _projectService = projectService;

    public static string RecoveryPath => Path.Combine(AppPaths.LocalAppData, "recovery.ksz");

    public static bool HasRecovery => File.Exists(RecoveryPath);

    public void Start()
    {
        // The timer runs on the UI thread, so the project is never serialised mid-edit.
        _timer ??= new DispatcherTimer(Interval, DispatcherPriority.Background, (_, _) => SaveSnapshot());
        _timer.Start();
    }

    public void Shutdown()
    {
        _timer?.Stop();
        DiscardRecovery();
    }

    public void DiscardRecovery()
    {
        try
        {
            File.Delete(RecoveryPath);
        }
        catch (IOException ex)
        {
            Logger.Warn($"Recovery file could not be removed: {ex.Message}");
        }
    }

    internal void SaveSnapshot()
    {
        // Written beside the snapshot first and moved over it, so a crash while writing leaves the
        // previous snapshot intact.
        var temp = Path.ChangeExtension(RecoveryPath, ".tmp.ksz");
        try
        {
            Directory.CreateDirectory(AppPaths.LocalAppData);
            ProjectStore.WriteProjectArchive(temp, ProjectSerializer.Serialize(_projectService.Project));
            File.Move(temp, RecoveryPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn($"Auto-save failed: {ex.Message}");
        }
    }
}
