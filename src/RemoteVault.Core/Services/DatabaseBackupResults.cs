/*
 * Result types for database backup operations: load, save, discovery and run. Each carries
 * IsSuccess, ExitCode and Message, and its lists start out empty rather than null.
 */
namespace RemoteVault.Core.Services;

public sealed class DatabaseBackupLoadResult
{
    public bool IsSuccess { get; init; }

    public int ExitCode { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Load and save results also carry IsLocked as a separate flag from IsSuccess.
    /// </summary>
    public bool IsLocked { get; init; }

    public List<DatabaseBackupProfilePayload> Profiles { get; init; } = [];
}

public sealed class DatabaseBackupSaveResult
{
    public bool IsSuccess { get; init; }

    public int ExitCode { get; init; }

    public string Message { get; init; } = string.Empty;

    public bool IsLocked { get; init; }
}

public sealed class DatabaseBackupDiscoverResult
{
    public bool IsSuccess { get; init; }

    public int ExitCode { get; init; }

    public string Message { get; init; } = string.Empty;

    public List<string> Databases { get; init; } = [];
}

public sealed class DatabaseBackupRunResult
{
    public bool IsSuccess { get; init; }

    public int ExitCode { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// One entry per profile in the run, holding that profile's id, name, outcome and message.
    /// </summary>
    public List<DatabaseBackupRunProfileResult> Results { get; init; } = [];
}

public sealed class DatabaseBackupRunProfileResult
{
    public string ProfileId { get; init; } = string.Empty;

    public string ProfileName { get; init; } = string.Empty;

    public bool Ok { get; init; }

    public string Message { get; init; } = string.Empty;
}
