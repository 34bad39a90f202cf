/*
 * Request and per-profile settings for a backup run: a config path, a backup type, the chosen
 * profile ids, and the profile list, each entry a DatabaseBackupProfilePayload.
 */
namespace RemoteVault.Core.Services;

public sealed class DatabaseBackupRunRequest
{
    public string ConfigPath { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "full" when a request does not set a type.
    /// </summary>
    public string BackupType { get; set; } = "full";
    public List<string> SelectedProfileIds { get; set; } = [];
    public List<DatabaseBackupProfilePayload> Profiles { get; set; } = [];
}

public sealed class DatabaseBackupProfilePayload
{
    public string ProfileId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DbType { get; set; } = "mssql";
    public string Host { get; set; } = "localhost";
    /// <summary>
    /// Left at 0 unless set; nothing here picks a default port for any DbType.
    /// </summary>
    public int Port { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;
    public string MysqldumpPath { get; set; } = string.Empty;
    public string PgDumpPath { get; set; } = string.Empty;
    public string SqlcmdPath { get; set; } = string.Empty;
    public bool IncludeAllDatabases { get; set; }
    public List<string> Databases { get; set; } = [];
    /// <summary>
    /// Retention and schedule defaults: keep 4 full chains, a daily full backup at 02:00 every 1
    /// day, and differentials every 60 minutes, with differentials off until DiffEnabled is set.
    /// </summary>
    public int KeepFullChains { get; set; } = 4;
    public int FullIntervalDays { get; set; } = 1;
    public int DiffIntervalMinutes { get; set; } = 60;
    public string FullScheduleKind { get; set; } = "daily";
    public string FullScheduleTime { get; set; } = "02:00";
    public string DiffScheduleKind { get; set; } = "interval";
    public bool DiffEnabled { get; set; }
}
