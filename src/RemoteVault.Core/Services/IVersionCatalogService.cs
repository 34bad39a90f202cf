/*
 * Contract that lists RestoreVersionItem entries for one file name under a parent remote path.
 */
namespace RemoteVault.Core.Services;

public interface IVersionCatalogService
{
    Task<IReadOnlyList<RestoreVersionItem>> ListVersionsAsync(
        StoredAppConfig config,
        string parentRemotePath,
        string fileName,
        CancellationToken cancellationToken = default);
}
