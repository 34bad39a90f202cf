/*
 * Persisted backup history and status. BackupStateStore reads and writes them as JSON. A null
 * Status means no backup has been recorded.
 */
namespace RemoteVault.Core.Services;

public sealed class BackupHistoryEntry
{
    public string Time { get; init; } = string.Empty;

    public string LocalPath { get; init; } = string.Empty;

    public string RemoteDest { get; init; } = string.Empty;

    /// <summary>
    /// The Changed count is stored as given.
    /// </summary>
    public int Changed { get; init; }

    public string Result { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}

public sealed class BackupStatusSnapshot
{
    /// <summary>
    /// Time is stored as text and shown verbatim as the last-backup display.
    /// </summary>
    public string Time { get; init; } = string.Empty;

    public bool Success { get; init; }
}

public sealed class BackupStateSnapshot
{
    public IReadOnlyList<BackupHistoryEntry> History { get; init; } = Array.Empty<BackupHistoryEntry>();

    public BackupStatusSnapshot? Status { get; init; }
}
