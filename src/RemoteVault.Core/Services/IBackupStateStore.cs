/*
 * Contract that loads a BackupStateSnapshot, and saves the history list and the status snapshot
 * together in one call.
 */
namespace RemoteVault.Core.Services;

public interface IBackupStateStore
{
    Task<BackupStateSnapshot> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(IReadOnlyList<BackupHistoryEntry> history, BackupStatusSnapshot status, CancellationToken cancellationToken = default);
}
