/*
 * Deletes, or in preview only counts, the non-current versions of stored objects under each
 * configured backup folder, keeping a set number of the newest versions per file. PreviewAsync and
 * RunAsync both go through ExecuteAsync. ExecuteAsync checks the config and builds the folder
 * prefixes. For each prefix it calls the S3 or the Azure cleaner, chosen by the configured
 * provider, and adds up the four counters each returns. A real run writes one operation history
 * entry when it finishes or fails, while a preview writes none. A failed deletion is counted and
 * the run goes on, but cancellation stops everything and leaves no history entry.
 */
using System.Text.Json;
using Amazon.S3.Model;

namespace RemoteVault.Core.Services;

/// <summary>
/// Native implementation of the "Clean old versions" maintenance action: for every configured folder prefix,
/// each object's non-current versions are deleted while the newest `keepVersions` are retained. Works against
/// both S3-compatible buckets and Azure blob containers.
/// </summary>
public sealed class NativeVersionCleanupService : IVersionCleanupService
{
    /// <summary>
    /// Bounds for the number of versions kept. Any requested value is clamped into 5..100 before
    /// use, so the top five entries in each file's sort order are never deleted.
    /// </summary>
    public const int MinimumKeep = 5;
    public const int MaximumKeep = 100;

    private readonly IOperationHistoryStore _operationHistoryStore;

    public NativeVersionCleanupService(IOperationHistoryStore operationHistoryStore)
    {
        _operationHistoryStore = operationHistoryStore;
    }

    public Task<VersionCleanupResult> PreviewAsync(string configPath, int keepVersions, Action<string>? onProgress = null, CancellationToken cancellationToken = default)
        => ExecuteAsync(configPath, keepVersions, preview: true, onProgress, cancellationToken);

    public Task<VersionCleanupResult> RunAsync(string configPath, int keepVersions, Action<string>? onProgress = null, CancellationToken cancellationToken = default)
        => ExecuteAsync(configPath, keepVersions, preview: false, onProgress, cancellationToken);

    /// <summary>
    /// Validation failures return negative exit codes before any storage call: -1 for a missing
    /// config file, -2 for an unreadable config, and -3 for no bucket or no folders. A thrown
    /// storage error gives exit code 1, together with the totals reached so far.
    /// </summary>
    private async Task<VersionCleanupResult> ExecuteAsync(string configPath, int keepVersions, bool preview, Action<string>? onProgress, CancellationToken cancellationToken)
    {
        // Example: a request for 3 becomes 5, 250 becomes 100, and 20 stays 20.
        var keep = Math.Clamp(keepVersions, MinimumKeep, MaximumKeep);

        if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
        {
            return new VersionCleanupResult
            {
                IsSuccess = false,
                ExitCode = -1,
                Message = $"Config file not found: {configPath}"
            };
        }

        var config = await LocalConfigService.LoadFromPathAsync(configPath, cancellationToken);
        if (config is null)
        {
            return new VersionCleanupResult
            {
                IsSuccess = false,
                ExitCode = -2,
                Message = "Configuration is missing or invalid."
            };
        }

        var bucketName = (config.BucketName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(bucketName))
        {
            return new VersionCleanupResult
            {
                IsSuccess = false,
                ExitCode = -3,
                Message = "No bucket/container is configured."
            };
        }

        var prefixes = BuildPrefixes(config);
        if (prefixes.Count == 0)
        {
            return new VersionCleanupResult
            {
                IsSuccess = false,
                ExitCode = -3,
                Message = "No backup folders are configured; nothing to clean."
            };
        }

        // Only the provider ids "azureblob" and "azure", in any letter case, take the Azure path;
        // every other value, null included, is treated as S3-compatible.
        var isAzure = string.Equals(config.Provider, "azureblob", StringComparison.OrdinalIgnoreCase)
            || string.Equals(config.Provider, "azure", StringComparison.OrdinalIgnoreCase);

        var filesExamined = 0;
        var versionsDeleted = 0;
        var failedDeletions = 0;
        long bytesFreed = 0;

        // Cancellation is not caught here, so it escapes with no result and no history entry. Any
        // other exception stops the remaining prefixes.
        try
        {
            foreach (var prefix in prefixes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var verb = preview ? "Checking" : "Cleaning";
                onProgress?.Invoke(string.IsNullOrEmpty(prefix)
                    ? $"{verb} old versions in '{bucketName}' (keeping {keep} per file)..."
                    : $"{verb} old versions under '{bucketName}/{prefix}' (keeping {keep} per file)...");

                // Prefixes are handled one after another, and a prefix's counts are added only
                // after its call returns, so a prefix that throws adds nothing to the totals in
                // the failure result.
                var (examined, deleted, failed, freed) = isAzure
                    ? await CleanAzurePrefixAsync(config, bucketName, prefix, keep, preview, onProgress, cancellationToken)
                    : await CleanS3PrefixAsync(config, bucketName, prefix, keep, preview, onProgress, cancellationToken);

                filesExamined += examined;
                versionsDeleted += deleted;
                failedDeletions += failed;
                bytesFreed += freed;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed real run is logged with the error text, so deletions made under earlier
            // prefixes still show in history.
            if (!preview)
            {
                await AppendHistoryAsync(config, bucketName, keep, filesExamined, versionsDeleted, failedDeletions, ex.Message, cancellationToken);
            }

            return new VersionCleanupResult
            {
                IsSuccess = false,
                ExitCode = 1,
                Message = (preview ? "Could not check old versions: " : "Version cleanup failed: ") + ex.Message,
                FilesExamined = filesExamined,
                VersionsDeleted = versionsDeleted,
                FailedDeletions = failedDeletions,
                BytesFreed = bytesFreed,
                IsPreview = preview
            };
        }

        // In preview, VersionsDeleted and BytesFreed describe versions that would be removed;
        // nothing has been deleted.
        if (preview)
        {
            var previewMessage = versionsDeleted == 0
                ? $"Nothing to clean up: no file has more than {keep} version(s)."
                : $"{versionsDeleted} old version(s) across {filesExamined} file(s) can be deleted, keeping the newest {keep} per file.";

            return new VersionCleanupResult
            {
                IsSuccess = true,
                ExitCode = 0,
                Message = previewMessage,
                FilesExamined = filesExamined,
                VersionsDeleted = versionsDeleted,
                BytesFreed = bytesFreed,
                IsPreview = true
            };
        }

        // A run with some failed deletions still reaches this point and is logged. Only the
        // failure count turns IsSuccess false and ExitCode to 1.
        await AppendHistoryAsync(config, bucketName, keep, filesExamined, versionsDeleted, failedDeletions, null, cancellationToken);

        var success = failedDeletions == 0;
        var message = success
            ? $"Deleted {versionsDeleted} old version(s) across {filesExamined} file(s), keeping the newest {keep} per file."
            : $"Deleted {versionsDeleted} old version(s), but {failedDeletions} deletion(s) failed.";
        onProgress?.Invoke(message);

        return new VersionCleanupResult
        {
            IsSuccess = success,
            ExitCode = success ? 0 : 1,
            Message = message,
            FilesExamined = filesExamined,
            VersionsDeleted = versionsDeleted,
            FailedDeletions = failedDeletions,
            BytesFreed = bytesFreed
        };
    }

    /// <summary>
    /// Maps the totals to a status string. An error or any failed deletion gives "partial" if at
    /// least one version was deleted and "failed" otherwise; anything else gives "success".
    /// Example: 10 deleted and 2 failed gives "partial", while an exception before any deletion
    /// gives "failed".
    /// </summary>
    private async Task AppendHistoryAsync(StoredAppConfig config, string bucketName, int keep, int filesExamined, int versionsDeleted, int failedDeletions, string? error, CancellationToken cancellationToken)
    {
        var status = error is not null || failedDeletions > 0
            ? (versionsDeleted > 0 ? "partial" : "failed")
            : "success";
        var summary = $"Version cleanup keeping the newest {keep} version(s) per file.";
        var detail = error is null
            ? $"Deleted {versionsDeleted} old version(s)."
            : $"Deleted {versionsDeleted} old version(s) before failing: {error}";

        // The "O" format stores the UTC time as round-trip ISO 8601 text. TotalCount holds files
        // examined and SuccessCount holds versions deleted, not files.
        await _operationHistoryStore.AppendAsync(new OperationHistoryEntry
        {
            TimestampUtc = DateTime.UtcNow.ToString("O"),
            Category = "maintenance",
            Action = "clean-versions",
            Status = status,
            Summary = summary,
            Source = $"{filesExamined} file(s)",
            Target = bucketName,
            Provider = config.Provider ?? string.Empty,
            TotalCount = filesExamined,
            SuccessCount = versionsDeleted,
            FailedCount = failedDeletions,
            Detail = detail
        }, cancellationToken);
    }

    /// <summary>
    /// One prefix per distinct configured backup folder; when any folder maps to the bucket root, only the root (empty prefix).
    /// </summary>
    private static List<string> BuildPrefixes(StoredAppConfig config)
    {
        // Folders with no local path are ignored, and remote subfolders are normalized and
        // de-duplicated without regard to case. Example: "\Docs\" and "docs/" both normalize, then
        // collapse to the first spelling, "Docs".
        var prefixes = (config.BackupFolders ?? new List<StoredBackupFolder>())
            .Where(folder => !string.IsNullOrWhiteSpace(folder.LocalPath))
            .Select(folder => NormalizeRemotePrefix(folder.RemoteSubfolder))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty prefix covers the whole bucket, so if any folder maps to the root, only the
        // root is cleaned and no file is visited twice.
        return prefixes.Any(string.IsNullOrEmpty)
            ? new List<string> { string.Empty }
            : prefixes;
    }

    private static async Task<(int FilesExamined, int Deleted, int Failed, long Bytes)> CleanS3PrefixAsync(StoredAppConfig config, string bucketName, string prefix, int keep, bool preview, Action<string>? onProgress, CancellationToken cancellationToken)
    {
        using var client = NativeStorageSupport.CreateS3Client(config);
        // The trailing slash limits the listing to that folder: prefix "Docs" lists "Docs/..." but
        // not "Docs2/...". An empty prefix lists the whole bucket.
        var listPrefix = string.IsNullOrEmpty(prefix) ? null : prefix + "/";

        // The version listing spans all keys under the prefix, so it is grouped locally by key while streaming.
        var versionsByKey = new Dictionary<string, List<S3ObjectVersion>>(StringComparer.Ordinal);
        string? keyMarker = null;
        string? versionIdMarker = null;
        ListVersionsResponse response;
        // Reads pages of up to 1000 versions until IsTruncated is false. Each request resumes from
        // the next key marker and next version id marker of the page before.
        do
        {
            response = await client.ListVersionsAsync(new ListVersionsRequest
            {
                BucketName = bucketName,
                Prefix = listPrefix,
                KeyMarker = keyMarker,
                VersionIdMarker = versionIdMarker,
                MaxKeys = 1000
            }, cancellationToken);

            // Delete markers are left out, so they are never counted, kept or deleted here. A key
            // whose only entries are delete markers is not examined at all.
            foreach (var version in response.Versions.Where(version => !version.IsDeleteMarker))
            {
                if (!versionsByKey.TryGetValue(version.Key, out var list))
                {
                    list = new List<S3ObjectVersion>();
                    versionsByKey[version.Key] = list;
                }

                list.Add(version);
            }

            keyMarker = response.NextKeyMarker;
            versionIdMarker = response.NextVersionIdMarker;
        }
        while (response.IsTruncated);

        var examined = 0;
        var deleted = 0;
        var failed = 0;
        long bytes = 0;

        foreach (var (key, keyVersions) in versionsByKey)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every key with at least one real version counts as examined, whether or not it has
            // versions to remove.
            examined++;

            // Newest first; the top `keep` versions are retained.
            var sorted = keyVersions
                .OrderByDescending(version => version.IsLatest)
                .ThenByDescending(version => version.LastModified);
            // The version flagged IsLatest sorts first, and the rest follow newest first by
            // LastModified. Example: with keep 5 and 8 versions, the three oldest are deleted;
            // with 5 or fewer, nothing is.
            var toDelete = sorted.Skip(keep);

            foreach (var version in toDelete)
            {
                var size = version.Size;

                // Preview adds the version and its size to the totals as if it were deleted,
                // without calling storage.
                if (preview)
                {
                    deleted++;
                    bytes += size;
                    continue;
                }

                // Deletes that exact version by id. A failure is counted and reported through
                // onProgress, and the loop goes on to the next version.
                try
                {
                    await client.DeleteObjectAsync(new DeleteObjectRequest
                    {
                        BucketName = bucketName,
                        Key = key,
                        VersionId = version.VersionId
                    }, cancellationToken);

                    deleted++;
                    bytes += size;
                    onProgress?.Invoke($"Deleted old version of: {key} ({version.LastModified:yyyy-MM-dd HH:mm:ss})");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed++;
                    onProgress?.Invoke($"Failed to delete version of {key}: {ex.Message}");
                }
            }
        }

        return (examined, deleted, failed, bytes);
    }

    private static async Task<(int FilesExamined, int Deleted, int Failed, long Bytes)> CleanAzurePrefixAsync(StoredAppConfig config, string containerName, string prefix, int keep, bool preview, Action<string>? onProgress, CancellationToken cancellationToken)
    {
        // There is no explicit paging loop here, because the SDK's async enumeration fetches
        // further pages itself. BlobStates.Version lists every version of each blob, including the
        // current one.
        var containerClient = NativeStorageSupport.CreateAzureContainerClient(config, containerName);
        var listPrefix = string.IsNullOrEmpty(prefix) ? null : prefix + "/";

        var versionsByName = new Dictionary<string, List<Azure.Storage.Blobs.Models.BlobItem>>(StringComparer.Ordinal);
        await foreach (var blob in containerClient.GetBlobsAsync(Azure.Storage.Blobs.Models.BlobTraits.None, Azure.Storage.Blobs.Models.BlobStates.Version, listPrefix, cancellationToken))
        {
            if (!versionsByName.TryGetValue(blob.Name, out var list))
            {
                list = new List<Azure.Storage.Blobs.Models.BlobItem>();
                versionsByName[blob.Name] = list;
            }

            list.Add(blob);
        }

        var examined = 0;
        var deleted = 0;
        var failed = 0;
        long bytes = 0;

        foreach (var (name, nameVersions) in versionsByName)
        {
            cancellationToken.ThrowIfCancellationRequested();
            examined++;

            // The current version (IsLatestVersion true) sorts first, then version ids in
            // descending ordinal order; the first keep entries are retained.
            var sorted = nameVersions
                .OrderByDescending(blob => blob.IsLatestVersion == true)
                .ThenByDescending(blob => blob.VersionId, StringComparer.Ordinal);
            var toDelete = sorted.Skip(keep);

            foreach (var blob in toDelete)
            {
                // Any entry past keep that is still the current version, or has no version id, is
                // skipped and not counted, so only addressable older versions are removed.
                if (blob.IsLatestVersion == true || string.IsNullOrWhiteSpace(blob.VersionId))
                {
                    continue;
                }

                // The size comes from ContentLength when properties are present, otherwise it is
                // 0.
                var size = blob.Properties?.ContentLength ?? 0;

                if (preview)
                {
                    deleted++;
                    bytes += size;
                    continue;
                }

                try
                {
                    // WithVersion targets that single version, so the current blob is left
                    // untouched. Failures are counted and the loop continues.
                    await containerClient.GetBlobClient(name).WithVersion(blob.VersionId!)
                        .DeleteAsync(Azure.Storage.Blobs.Models.DeleteSnapshotsOption.None, null, cancellationToken);

                    deleted++;
                    bytes += size;
                    onProgress?.Invoke($"Deleted old version of: {name} (v{blob.VersionId})");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed++;
                    onProgress?.Invoke($"Failed to delete version of {name}: {ex.Message}");
                }
            }
        }

        return (examined, deleted, failed, bytes);
    }

    /// <summary>
    /// Trims spaces, turns backslashes into slashes, and strips leading and trailing slashes.
    /// Example: " /Photos\2020/ " becomes "Photos/2020", and null or "/" becomes empty, which
    /// stands for the bucket root.
    /// </summary>
    private static string NormalizeRemotePrefix(string? value)
        => (value ?? string.Empty).Trim().Replace("\\", "/").Trim('/');
}
