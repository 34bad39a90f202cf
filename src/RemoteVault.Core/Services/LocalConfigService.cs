/*
 * Reads and writes the stored app configuration as indented JSON at
 * BackupStorageLayout.ConfigPath. Loading returns null for a missing, blank, unparsable or
 * all-empty file, and otherwise returns the result of SensitiveConfigProtector.UnprotectAfterLoad;
 * if NeedsMigration flagged the file, the load also rewrites it. Every save passes through
 * ProtectForStorage and writes a unique temp file beside the target, then moves it over the target
 * with overwrite, so the target is replaced in one step.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteVault.Core.Services;

public sealed class LocalConfigService : IAppConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string ConfigPath => BackupStorageLayout.ConfigPath;
    /// <summary>
    /// Any exception from loading, including I/O errors, yields false. Because LoadFromPath
    /// migrates by default, this check can also rewrite the file.
    /// </summary>
    public bool HasUsableConfigurationFile()
    {
        try
        {
            return IsUsableConfiguration(LoadFromPath(ConfigPath));
        }
        catch
        {
            return false;
        }
    }

    public async Task<StoredAppConfig> LoadAsync(CancellationToken cancellationToken = default)
    {
        return await LoadFromPathAsync(ConfigPath, cancellationToken);
    }

    public async Task SaveAsync(StoredAppConfig config, CancellationToken cancellationToken = default)
    {
        // The temp path is built from ConfigPath, so it sits in the same directory and the final
        // File.Move replaces the old file in one step; if serialization fails, the old config is
        // left as it was.
        var tempPath = BuildUniqueTempPath(ConfigPath);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);

        var protectedConfig = SensitiveConfigProtector.ProtectForStorage(config);

        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, protectedConfig, JsonOptions, cancellationToken);
        }

        File.Move(tempPath, ConfigPath, overwrite: true);
    }

    /// <summary>
    /// Always allows migration; a missing or blank file yields null rather than an exception.
    /// </summary>
    public static async Task<StoredAppConfig?> LoadFromPathAsync(string path, CancellationToken cancellationToken = default)
    {
        return await LoadFromPathCoreAsync(path, migrateIfNeeded: true, cancellationToken);
    }

    /// <summary>
    /// Synchronous twin of LoadFromPathCoreAsync, used by HasUsableConfigurationFile. Only
    /// JsonException is caught, so I/O errors and anything thrown by SensitiveConfigProtector reach
    /// the caller.
    /// </summary>
    private static StoredAppConfig? LoadFromPath(string path, bool migrateIfNeeded = true)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var json = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<StoredAppConfig>(json, JsonOptions);
            if (loaded is null)
            {
                return null;
            }

            // A file whose credentials, endpoint, bucket, database root, folders and exclude
            // patterns are all empty counts as absent and returns null, like a missing file.
            if (IsUninitializedConfig(loaded))
            {
                return null;
            }

            // Migration need is judged on the object as deserialized; the rewrite then saves the
            // unprotected config, which SavePath passes back through ProtectForStorage.
            var needsMigration = SensitiveConfigProtector.NeedsMigration(loaded);
            var usableConfig = SensitiveConfigProtector.UnprotectAfterLoad(loaded);

            if (migrateIfNeeded && needsMigration)
            {
                SavePath(path, usableConfig);
            }

            return usableConfig;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same null cases as LoadFromPath; the token reaches the file read and any migration write.
    /// </summary>
    private static async Task<StoredAppConfig?> LoadFromPathCoreAsync(string path, bool migrateIfNeeded, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(path, cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<StoredAppConfig>(json, JsonOptions);
            if (loaded is null)
            {
                return null;
            }

            if (IsUninitializedConfig(loaded))
            {
                return null;
            }

            var needsMigration = SensitiveConfigProtector.NeedsMigration(loaded);
            var usableConfig = SensitiveConfigProtector.UnprotectAfterLoad(loaded);

            if (migrateIfNeeded && needsMigration)
            {
                await SavePathAsync(path, usableConfig, cancellationToken);
            }

            return usableConfig;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void SavePath(string path, StoredAppConfig config)
    {
        var tempPath = BuildUniqueTempPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var protectedConfig = SensitiveConfigProtector.ProtectForStorage(config);
        File.WriteAllText(tempPath, JsonSerializer.Serialize(protectedConfig, JsonOptions));
        File.Move(tempPath, path, overwrite: true);
    }

    private static async Task SavePathAsync(string path, StoredAppConfig config, CancellationToken cancellationToken)
    {
        var tempPath = BuildUniqueTempPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var protectedConfig = SensitiveConfigProtector.ProtectForStorage(config);

        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, protectedConfig, JsonOptions, cancellationToken);
        }

        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Provider, endpoint, bucket, access key and secret key must be non-blank, and at least one
    /// folder needs both a local path and a remote subfolder. For example, two folders where only
    /// the second has both still passes.
    /// </summary>
    private static bool IsUsableConfiguration(StoredAppConfig? config)
    {
        return config is not null
            && !string.IsNullOrWhiteSpace(config.Provider)
            && !string.IsNullOrWhiteSpace(config.Endpoint)
            && !string.IsNullOrWhiteSpace(config.BucketName)
            && !string.IsNullOrWhiteSpace(config.AccessKey)
            && !string.IsNullOrWhiteSpace(config.SecretKey)
            && config.BackupFolders is { Count: > 0 }
            && config.BackupFolders.Any(folder =>
                !string.IsNullOrWhiteSpace(folder.LocalPath)
                && !string.IsNullOrWhiteSpace(folder.RemoteSubfolder));
    }

    /// <summary>
    /// True only when every listed field is blank or empty; a single exclude pattern or folder is
    /// enough to keep the file.
    /// </summary>
    private static bool IsUninitializedConfig(StoredAppConfig config)
    {
        return string.IsNullOrWhiteSpace(config.AccessKey)
            && string.IsNullOrWhiteSpace(config.SecretKey)
            && string.IsNullOrWhiteSpace(config.BucketName)
            && string.IsNullOrWhiteSpace(config.Endpoint)
            && string.IsNullOrWhiteSpace(config.DatabaseBackupRootPath)
            && config.BackupFolders.Count == 0
            && config.ExcludePatterns.Count == 0;
    }

    /// <summary>
    /// Appends a new GUID in N format (32 hex digits, no hyphens) plus .tmp, turning config.json
    /// into config.json.&lt;32 hex&gt;.tmp, so concurrent writers do not share a temp file.
    /// </summary>
    private static string BuildUniqueTempPath(string path)
    {
        return $"{path}.{Guid.NewGuid():N}.tmp";
    }
}
