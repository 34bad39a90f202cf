/*
 * Central list of on-disk paths, all under LocalApplicationData\RemoteVault. The Create option
 * makes the base folder when it is missing. Each property is recomputed on every access, so it
 * reflects the environment at that moment.
 */
using System.Security.Cryptography;
using System.Text;

namespace RemoteVault.Core.Services;

public static class BackupStorageLayout
{
    public static string AppDataRootDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "RemoteVault");

    public static string ConfigPath => Path.Combine(AppDataRootDirectory, "remotevault.config.json");

    public static string DbProfilesPath => Path.Combine(AppDataRootDirectory, "data", "db_profiles.json");

    public static string RootDirectory => Path.Combine(AppDataRootDirectory, "data", "backup-state");

    public static string HistoryPath => Path.Combine(RootDirectory, "RemoteVaultBackupHistory.json");

    public static string StatusPath => Path.Combine(RootDirectory, "RemoteVaultBackupStatus.json");

    public static string OperationHistoryPath => Path.Combine(RootDirectory, "RemoteVaultOperationHistory.json");

    public static string ManifestRoot => Path.Combine(RootDirectory, "manifests");

    /// <summary>
    /// Maps a bucket and prefix to a manifest file name. Example: "vault" and "data/photos" give
    /// key "vault/data/photos" and name "vault_data_photos-" plus eight lowercase hex characters.
    /// </summary>
    public static string GetManifestPath(string bucketOrContainer, string remotePrefix)
    {
        var key = $"{bucketOrContainer}/{remotePrefix}";
        // Any character other than a letter, a digit, '-' or '.' becomes '_'. Because of this,
        // different keys can collapse to the same text, for example "a/b_c" and "a_b/c".
        var safeName = new string(key.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' ? ch : '_').ToArray());
        // The first eight hex characters of the key's SHA-256 keep such collapsed names apart.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..8].ToLowerInvariant();
        return Path.Combine(ManifestRoot, $"{safeName}-{hash}.sqlite");
    }
}
