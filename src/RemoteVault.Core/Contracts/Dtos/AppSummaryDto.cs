/*
 * Holds three ready-to-show strings for the app summary: health, last backup and next backup, each
 * defaulting to empty.
 */
namespace RemoteVault.Contracts.Dtos;

public sealed class AppSummaryDto
{
    public string HealthState { get; init; } = string.Empty;

    public string LastBackupDisplay { get; init; } = string.Empty;

    public string NextBackupDisplay { get; init; } = string.Empty;
}
