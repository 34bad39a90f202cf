/*
 * Contract that takes a StoredAppConfig and its config path, either to sync schedules and return a
 * result or to repair task actions.
 */
namespace RemoteVault.Core.Services;

public interface IBackupSchedulingService
{
    Task<BackupScheduleSyncResult> SyncAsync(StoredAppConfig config, string configPath, CancellationToken cancellationToken = default);

    Task RepairTaskActionsAsync(StoredAppConfig config, string configPath, CancellationToken cancellationToken = default);
}
