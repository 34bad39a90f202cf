/*
 * Contract for running a backup request asynchronously, with BackupProgressEvent values sent to an
 * optional callback.
 */
namespace RemoteVault.Core.Services;

public interface IBackupExecutionService
{
    Task<BackupExecutionResult> RunAsync(
        BackupExecutionRequest request,
        Action<BackupProgressEvent>? onProgress = null,
        CancellationToken cancellationToken = default);
}
