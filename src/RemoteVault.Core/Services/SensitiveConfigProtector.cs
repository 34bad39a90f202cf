/*
 * Encrypts and decrypts the access key and secret key of a StoredAppConfig with Windows DPAPI in
 * current-user scope, and marks each encrypted value with a text prefix. ProtectForStorage and
 * UnprotectAfterLoad each return a fresh copy built by CloneWithCredentials, leaving the input
 * unchanged and normalizing the four schedules through CloneSchedule. NeedsMigration reports
 * whether either key is still stored as plain text.
 */
using System.Text;
using System.Security.Cryptography;

namespace RemoteVault.Core.Services;

internal static class SensitiveConfigProtector
{
    /// <summary>
    /// Marks a value as DPAPI output, and its presence alone decides whether a value is treated as
    /// encrypted.
    /// </summary>
    private const string Prefix = "rv-dpapi:";
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; a value protected with different bytes
    /// fails to decrypt.
    /// </summary>
    private static readonly byte[] AdditionalEntropy = Encoding.UTF8.GetBytes("RemoteVault.Desktop.Config.v1");

    public static bool NeedsMigration(StoredAppConfig? config)
    {
        if (config is null)
        {
            return false;
        }

        // Example: AccessKey "abc" with a blank SecretKey gives true, while two keys that are each
        // prefixed or blank give false.
        return IsPlainText(config.AccessKey) || IsPlainText(config.SecretKey);
    }

    public static StoredAppConfig ProtectForStorage(StoredAppConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return CloneWithCredentials(config, Protect(config.AccessKey), Protect(config.SecretKey));
    }

    public static StoredAppConfig UnprotectAfterLoad(StoredAppConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return CloneWithCredentials(config, Unprotect(config.AccessKey), Unprotect(config.SecretKey));
    }

    private static bool IsPlainText(string value) =>
        !string.IsNullOrWhiteSpace(value) && !value.StartsWith(Prefix, StringComparison.Ordinal);

    private static string Protect(string value)
    {
        var secret = value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(secret))
        {
            return string.Empty;
        }

        // Already-prefixed values pass through unchanged, so protecting twice does not encrypt
        // twice.
        if (secret.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return secret;
        }

        // CurrentUser scope means only the same Windows user account can decrypt the result.
        var encryptedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), AdditionalEntropy, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(encryptedBytes);
    }

    private static string Unprotect(string value)
    {
        var secret = value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(secret))
        {
            return string.Empty;
        }

        // Unprefixed values are returned as they are, so plain-text keys still load.
        if (!secret.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return secret;
        }

        try
        {
            // The slice skips the nine-character prefix before Base64 decoding.
            var encryptedBytes = Convert.FromBase64String(secret[Prefix.Length..]);
            var plainBytes = ProtectedData.Unprotect(encryptedBytes, AdditionalEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Bad Base64 or a failed decrypt, such as data from another user, yields an empty key
            // instead of an exception; other exception types still propagate.
            return string.Empty;
        }
    }

    /// <summary>
    /// Copies every StoredAppConfig property, copying the lists into new instances and turning null
    /// lists into empty ones. A property added to StoredAppConfig must also be added here, or it is
    /// reset to its default on each protect or unprotect.
    /// </summary>
    private static StoredAppConfig CloneWithCredentials(StoredAppConfig config, string accessKey, string secretKey) =>
        new()
        {
            AppName = config.AppName,
            Version = config.Version,
            Created = config.Created,
            Provider = config.Provider,
            RemoteName = config.RemoteName,
            BucketName = config.BucketName,
            Endpoint = config.Endpoint,
            AccessKey = accessKey,
            SecretKey = secretKey,
            EnableDatabaseBackups = config.EnableDatabaseBackups,
            EnableDatabaseRestore = config.EnableDatabaseRestore,
            DatabaseBackupRootPath = config.DatabaseBackupRootPath,
            MysqldumpPath = config.MysqldumpPath,
            PgDumpPath = config.PgDumpPath,
            SqlcmdPath = config.SqlcmdPath,
            FileBackupSchedule = CloneSchedule(config.FileBackupSchedule),
            DatabaseBackupSchedule = CloneSchedule(config.DatabaseBackupSchedule),
            DatabaseFullBackupSchedule = CloneSchedule(config.DatabaseFullBackupSchedule),
            DatabaseDiffBackupSchedule = CloneSchedule(config.DatabaseDiffBackupSchedule),
            BackupFolders = (config.BackupFolders ?? new List<StoredBackupFolder>()).Select(folder => new StoredBackupFolder
            {
                LocalPath = folder.LocalPath,
                RemoteSubfolder = folder.RemoteSubfolder,
            }).ToList(),
            ExcludePatterns = (config.ExcludePatterns ?? new List<string>()).ToList(),
        };

    /// <summary>
    /// Normalizes while copying: a null schedule gives all defaults, IntervalHours 0 becomes 6,
    /// "DIFF" becomes "diff" and any other type becomes "full", a blank weekday becomes "monday",
    /// and DayOfMonth 0 or 32 becomes 1. Frequency and DailyTime are replaced only when null.
    /// </summary>
    private static StoredBackupSchedule CloneSchedule(StoredBackupSchedule? schedule) =>
        new()
        {
            Enabled = schedule?.Enabled ?? false,
            Frequency = schedule?.Frequency ?? "daily",
            DailyTime = schedule?.DailyTime ?? "02:00",
            IntervalHours = schedule?.IntervalHours > 0 ? schedule.IntervalHours : 6,
            BackupType = string.Equals(schedule?.BackupType, "diff", StringComparison.OrdinalIgnoreCase) ? "diff" : "full",
            Weekday = string.IsNullOrWhiteSpace(schedule?.Weekday) ? "monday" : schedule!.Weekday,
            DayOfMonth = schedule?.DayOfMonth is >= 1 and <= 31 ? schedule.DayOfMonth : 1,
        };
}
