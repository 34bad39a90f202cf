/*
 * Data shapes for messages exchanged with a database backup worker. DatabaseBackupWorkerEnvelope
 * makes every member nullable, so one type can hold whichever fields a given message carries.
 * DatabaseBackupWorkerEvent instead gives EventName and Payload non-null defaults.
 */
namespace RemoteVault.Core.Services;

internal sealed class DatabaseBackupWorkerEnvelope
{
    public string? EventName { get; set; }
    public string? Message { get; set; }
    public DatabaseBackupWorkerPayload? Payload { get; set; }
    /// <summary>
    /// These are nullable, so a field that was absent can be told apart from one sent as false or
    /// zero.
    /// </summary>
    public bool? Ok { get; set; }
    public int? ExitCode { get; set; }
    public bool? IsLocked { get; set; }
    public List<DatabaseBackupProfilePayload>? Profiles { get; set; }
    public List<DatabaseBackupRunProfileResult>? Results { get; set; }
    public List<string>? Databases { get; set; }
}

public sealed class DatabaseBackupWorkerEvent
{
    public string EventName { get; set; } = string.Empty;
    public string? Message { get; set; }
    public DatabaseBackupWorkerPayload Payload { get; set; } = new();
}

public sealed class DatabaseBackupWorkerPayload
{
    public string? ProfileId { get; set; }
    public string? ProfileName { get; set; }
    public string? BackupType { get; set; }
    public string? Line { get; set; }
}
