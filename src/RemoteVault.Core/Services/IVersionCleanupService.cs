/*
 * Contract with paired preview and run operations. Both take the config path and a keepVersions
 * count, report progress as text, and return a VersionCleanupResult.
 */
namespace RemoteVault.Core.Services;

public interface IVersionCleanupService
{
    Task<VersionCleanupResult> PreviewAsync(
        string configPath,
        int keepVersions,
        Action<string>? onProgress = null,
        CancellationToken cancellationToken = default);

    Task<VersionCleanupResult> RunAsync(
        string configPath,
        int keepVersions,
        Action<string>? onProgress = null,
        CancellationToken cancellationToken = default);
}
