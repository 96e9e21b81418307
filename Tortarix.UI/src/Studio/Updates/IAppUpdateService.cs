/*
 * Declares a cancellable asynchronous contract: check for an update, then download and apply it.
 */
namespace Tortarix.UI.Studio.Updates;

public interface IAppUpdateService
{
    Task<bool> CheckForUpdateAsync(CancellationToken ct = default);
    Task DownloadAndApplyAsync(CancellationToken ct = default);
}
