/*
 * Contract that lists RemoteBrowserEntry items at one remote path, using settings from a
 * StoredAppConfig.
 */
namespace RemoteVault.Core.Services;

public interface IRemoteBrowserService
{
    Task<IReadOnlyList<RemoteBrowserEntry>> ListAsync(
        StoredAppConfig config,
        string remotePath,
        CancellationToken cancellationToken = default);
}
