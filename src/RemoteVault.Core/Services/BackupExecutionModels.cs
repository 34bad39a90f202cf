/*
 * Plain data types passed between a backup run and its callers: the request, the final result, and
 * the progress events raised during the run.
 */
namespace RemoteVault.Core.Services;

public sealed class BackupExecutionRequest
{
    public string ConfigPath { get; init; } = string.Empty;

    public IReadOnlyList<string> SelectedLocalPaths { get; init; } = Array.Empty<string>();
}

/// <summary>
/// ExitCode is carried beside IsSuccess, so callers can report the numeric outcome as well as a
/// pass/fail flag.
/// </summary>
public sealed class BackupExecutionResult
{
    public bool IsSuccess { get; init; }

    public int ExitCode { get; init; }

    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Ok and Message appear both on the event and inside Payload. All payload fields are nullable
/// because each event sets only the ones it needs.
/// </summary>
public sealed class BackupProgressEvent
{
    public string EventName { get; init; } = string.Empty;

    public BackupProgressPayload Payload { get; init; } = new();

    public bool? Ok { get; init; }

    public string? Message { get; init; }
}

public sealed class BackupProgressPayload
{
    public bool? Ok { get; init; }

    public string? LocalPath { get; init; }

    public string? RemoteDest { get; init; }

    public int? Index { get; init; }

    public int? TotalSources { get; init; }

    public int? FilesTotal { get; init; }

    public long? BytesTotal { get; init; }

    public long? BytesDone { get; init; }

    public string? Result { get; init; }

    public string? Message { get; init; }

    /// <summary>
    /// Either null or a read-only list of relative file paths.
    /// </summary>
    public IReadOnlyList<string>? ChangedFiles { get; init; }

    public string? Phase { get; init; }

    public string? RelPath { get; init; }

    public string? Line { get; init; }
}
