/*
 * Contract that runs a restore request, sends RestoreWorkerEvent values to an optional callback,
 * and returns a RestoreOperationResult.
 */
namespace RemoteVault.Core.Services;

public interface IRestoreExecutionService
{
    Task<RestoreOperationResult> RunAsync(
        RestoreOperationRequest request,
        Action<RestoreWorkerEvent>? onProgress = null,
        CancellationToken cancellationToken = default);
}
