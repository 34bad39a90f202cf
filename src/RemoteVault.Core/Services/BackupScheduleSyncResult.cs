/*
 * Outcome of syncing backup schedules: a success flag and a message to show the user.
 */
namespace RemoteVault.Core.Services;

public sealed class BackupScheduleSyncResult
{
    public bool IsSuccess { get; init; }

    public string Message { get; init; } = string.Empty;
}
