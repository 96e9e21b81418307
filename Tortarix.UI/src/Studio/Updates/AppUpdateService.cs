using Velopack;

namespace Tortarix.UI.Studio.Updates;

/// <summary>Checks the release feed at a URL and installs an update through Velopack.</summary>
public sealed class AppUpdateService : IAppUpdateService
{
    private readonly UpdateManager _manager;
    private UpdateInfo? _pending;

    public AppUpdateService(string url) => _manager = new UpdateManager(url);

    public async Task<bool> CheckForUpdateAsync(CancellationToken ct = default)
    {
        // The result is null when there is no newer release. It is kept for DownloadAndApplyAsync.
        _pending = await _manager.CheckForUpdatesAsync();
        return _pending is not null;
    }

    public async Task DownloadAndApplyAsync(CancellationToken ct = default)
    {
        // This does nothing unless a check has found an update.
        if (_pending is null) return;
        await _manager.DownloadUpdatesAsync(_pending, cancelToken: ct);
        // This applies the downloaded release and restarts the app into it.
        _manager.ApplyUpdatesAndRestart(_pending.TargetFullRelease);
    }
}
