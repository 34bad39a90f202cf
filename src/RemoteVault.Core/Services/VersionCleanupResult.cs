/*
 * Result of a version cleanup: a success flag, exit code and message, init-only counts of files
 * examined, versions deleted, failed deletions and bytes freed, and a preview flag.
 */
namespace RemoteVault.Core.Services;

public sealed class VersionCleanupResult
{
    public bool IsSuccess { get; init; }
    public int ExitCode { get; init; }
    public string Message { get; init; } = string.Empty;
    public int FilesExamined { get; init; }
    public int VersionsDeleted { get; init; }
    public long BytesFreed { get; init; }
    public bool IsPreview { get; init; }
    public int FailedDeletions { get; init; }
}
