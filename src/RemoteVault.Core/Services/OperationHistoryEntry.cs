/*
 * Flat record of one logged operation, stored as one element of the history JSON array. Every
 * string property defaults to empty rather than null.
 */
namespace RemoteVault.Core.Services;

public sealed class OperationHistoryEntry
{
    /// <summary>
    /// Ordering key assigned by the store. Values of zero or below are renumbered when the history
    /// is loaded.
    /// </summary>
    public long Sequence { get; init; }

    public int TotalCount { get; init; }

    public int SuccessCount { get; init; }

    public int FailedCount { get; init; }

    public string TimestampUtc { get; init; } = string.Empty;

    public string Category { get; init; } = string.Empty;

    public string Action { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public string Target { get; init; } = string.Empty;

    public string Provider { get; init; } = string.Empty;

    public string Detail { get; init; } = string.Empty;
}
