/*
 * Init-only flags filled once from the command line; each run switch has its own flag.
 * CleanOldVersionsKeep is null when no value was set.
 */
namespace RemoteVault.Desktop.WPF;

/// <summary>What the command line asked for, as App.ConfigureServices reads it.</summary>
public sealed class AppLaunchOptions
{
    public bool IsConfigMode { get; init; }

    public bool IsDatabaseConfigMode { get; init; }

    public bool RunScheduledBackup { get; init; }

    public bool RunScheduledDatabaseBackup { get; init; }

    public bool RunScheduledDatabaseFullBackup { get; init; }

    public bool RunScheduledDatabaseDiffBackup { get; init; }

    public bool RunCleanOldVersions { get; init; }

    public int? CleanOldVersionsKeep { get; init; }
}
