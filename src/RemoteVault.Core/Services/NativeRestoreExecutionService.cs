/*
 * Runs restore commands against S3 or Azure Blob storage, picking the provider by comparing the
 * configured provider to "azure" case-insensitively and treating any other value as S3. RunAsync
 * checks the config path, loads the config and routes the trimmed, lower-cased command to one of
 * four handlers. The three restore handlers download either current objects, one chosen version,
 * or the newest version at or before a cutoff time. They report progress through the optional
 * callback via Emit and, once they finish, append one history entry. list_versions only queries
 * the catalog service. Remote paths have the form "name:bucket/key".
 */
using Amazon.S3;
using Amazon.S3.Model;
using RemoteVault.Contracts;
using System.IO;

namespace RemoteVault.Core.Services;

public sealed class NativeRestoreExecutionService : IRestoreExecutionService
{
    /// <summary>
    /// Only list_versions uses the catalog. The history store is written at the end of each restore
    /// handler, so early validation failures and exceptions that escape a handler leave no history
    /// entry.
    /// </summary>
    private readonly IVersionCatalogService _versionCatalogService;
    private readonly IOperationHistoryStore _operationHistoryStore;

    public NativeRestoreExecutionService(IVersionCatalogService versionCatalogService, IOperationHistoryStore operationHistoryStore)
    {
        _versionCatalogService = versionCatalogService;
        _operationHistoryStore = operationHistoryStore;
    }

    /// <summary>
    /// Exit codes: 0 means full success, 1 means some items failed, negative values mean validation
    /// failures, and 10 means an exception escaped a handler. OperationCanceledException is not
    /// converted into a result and propagates to the caller.
    /// </summary>
    public async Task<RestoreOperationResult> RunAsync(RestoreOperationRequest request, Action<RestoreWorkerEvent>? onProgress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The existence check runs before loading, so a missing file gives -1, while a file that
        // exists but loads as null gives -2.
        if (string.IsNullOrWhiteSpace(request.ConfigPath) || !File.Exists(request.ConfigPath))
            return Fail("Config file not found: " + request.ConfigPath, -1);

        var config = await LoadConfigAsync(request.ConfigPath, cancellationToken);
        if (config is null)
            return Fail("Configuration is missing or invalid.", -2);

        try
        {
            // Normalising the command means " Restore_Version " matches its arm. A null command
            // becomes empty, reaches the default arm and returns -3.
            return (request.Command ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "restore_selected" => await RestoreSelectedAsync(config, request, onProgress, cancellationToken),
                "restore_version" => await RestoreVersionAsync(config, request, onProgress, cancellationToken),
                "restore_by_timestamp" => await RestoreByTimestampAsync(config, request, onProgress, cancellationToken),
                "list_versions" => await ListVersionsAsync(config, request, cancellationToken),
                _ => Fail("Unsupported restore command: " + request.Command, -3)
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // This catches, for example, an unparseable cutoff or a listing failure that happens
            // outside a handler's per-item try block. The exception message becomes the result
            // message.
            return Fail(ex.Message, 10);
        }
    }

    /// <summary>
    /// Tasks with a blank remote or local path are dropped before counting, so Total covers only
    /// usable tasks. Each task counts exactly once as a success or a failure, and a per-task
    /// exception does not stop the remaining tasks.
    /// </summary>
    private async Task<RestoreOperationResult> RestoreSelectedAsync(StoredAppConfig config, RestoreOperationRequest request, Action<RestoreWorkerEvent>? onProgress, CancellationToken cancellationToken)
    {
        var tasks = request.Tasks?.Where(task => !string.IsNullOrWhiteSpace(task.RemoteItemPath) && !string.IsNullOrWhiteSpace(task.LocalTarget)).ToList() ?? [];
        var processed = 0;
        var success = 0;
        var failed = 0;
        foreach (var task in tasks)
        {
            processed += 1;
            // processed is incremented before the event, so Index is 1-based: three tasks emit
            // Index 1, 2 and 3 with Total 3.
            Emit(onProgress, "status", new RestoreWorkerPayload { Remote = task.RemoteItemPath, Local = task.LocalTarget, Index = processed, Total = tasks.Count });
            try
            {
                if (task.IsDirectory)
                {
                    var restoredChildren = await RestoreDirectoryCurrentAsync(config, task.RemoteItemPath, task.LocalTarget, cancellationToken);
                    // A folder counts as restored only if at least one child was downloaded, so an
                    // empty or unparseable remote folder is recorded as a failure.
                    if (restoredChildren > 0)
                        success += 1;
                    else
                        failed += 1;
                }
                else
                {
                    await RestoreCurrentFileAsync(config, task.RemoteItemPath, task.LocalTarget, cancellationToken);
                    success += 1;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed += 1;
                // A "fatal" event here marks a single failed item. The loop carries on and still
                // emits "completed".
                Emit(onProgress, "fatal", message: ex.Message);
            }
        }

        Emit(onProgress, "completed", success: success, failed: failed, total: tasks.Count);
        // An empty task list yields success with all counts zero, because failed stays 0.
        var result = new RestoreOperationResult
        {
            IsSuccess = failed == 0,
            ExitCode = failed == 0 ? 0 : 1,
            Message = failed == 0 ? "Restore completed successfully." : "Restore finished with errors.",
            SuccessCount = success,
            FailedCount = failed,
            TotalCount = tasks.Count
        };
        // The history source is the first task's remote path. The target is DestinationRoot when
        // it is set, otherwise the first task's local target, and empty when there are no tasks.
        await _operationHistoryStore.AppendAsync(BuildRestoreEntry(config, "restore_selected", result.Message, tasks.Count, success, failed, tasks.Count == 0 ? string.Empty : tasks[0].RemoteItemPath, !string.IsNullOrWhiteSpace(request.DestinationRoot) ? request.DestinationRoot! : tasks.Count == 0 ? string.Empty : tasks[0].LocalTarget), cancellationToken);
        return result;
    }

    /// <summary>
    /// Restores one file version. A blank VersionId downloads the current object. DateTime and
    /// IsCurrent decide whether the output name carries a version stamp.
    /// </summary>
    private async Task<RestoreOperationResult> RestoreVersionAsync(StoredAppConfig config, RestoreOperationRequest request, Action<RestoreWorkerEvent>? onProgress, CancellationToken cancellationToken)
    {
        var destinationRoot = (request.DestinationRoot ?? string.Empty).Trim();
        var parentRemotePath = (request.ParentRemotePath ?? string.Empty).Trim();
        var fileName = (request.FileName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(destinationRoot) || string.IsNullOrWhiteSpace(parentRemotePath) || string.IsNullOrWhiteSpace(fileName))
            return Fail("Restore version requires destination, parent remote path, and file name.", -4);

        // Example: with root "RV:data/docs", parent "RV:data/docs/a" and file "x.txt", the
        // relative path is "a/x.txt". A parent outside the root gives just "x.txt".
        var relativePath = BuildRelativePathFromRoot(request.RootRemote ?? string.Empty, parentRemotePath, fileName);
        // This call also creates the output directory, so the download that follows can write
        // straight away.
        var outputPath = BuildVersionRestoreOutputPath(destinationRoot, relativePath, request.DateTime!, request.IsCurrent ?? false);
        Emit(onProgress, "status", new RestoreWorkerPayload { Remote = parentRemotePath.TrimEnd('/') + "/" + fileName, Local = outputPath, Index = 1, Total = 1 });
        if (string.Equals(config.Provider, "azure", StringComparison.OrdinalIgnoreCase))
            await RestoreAzureVersionAsync(config, parentRemotePath, fileName, outputPath, request.VersionId!, cancellationToken);
        else
            await RestoreS3VersionAsync(config, parentRemotePath, fileName, outputPath, request.VersionId!, cancellationToken);

        // The restored file's timestamps are set from the version time rather than left at the
        // download time.
        TryApplyTimestamp(outputPath, request.DateTime!);
        Emit(onProgress, "completed", success: 1, failed: 0, total: 1, destination: outputPath);
        var result = new RestoreOperationResult
        {
            IsSuccess = true,
            ExitCode = 0,
            Message = "Version restored to: " + outputPath,
            SuccessCount = 1,
            FailedCount = 0,
            TotalCount = 1,
            DestinationPath = outputPath
        };
        await _operationHistoryStore.AppendAsync(BuildRestoreEntry(config, "restore_version", result.Message, 1, 1, 0, parentRemotePath.TrimEnd('/') + "/" + fileName, outputPath), cancellationToken);
        return result;
    }

    /// <summary>
    /// Folders expand to the newest version of each key at or before the cutoff, and individual
    /// files are resolved to their own newest such version. The number of items is not known in
    /// advance, so status events carry no Total and the final total is the processed count.
    /// </summary>
    private async Task<RestoreOperationResult> RestoreByTimestampAsync(StoredAppConfig config, RestoreOperationRequest request, Action<RestoreWorkerEvent>? onProgress, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.DestinationRoot) || string.IsNullOrWhiteSpace(request.CutoffTimestamp))
            return Fail("Timestamp restore requires destination and cutoff timestamp.", -5);

        // DateTime.Parse uses the current culture and throws on bad text, which RunAsync turns
        // into exit code 10. The parsed value is compared against local-time version stamps, so
        // the cutoff acts as local wall-clock time.
        var cutoff = DateTime.Parse(request.CutoffTimestamp);
        // rootRemote is the base that folder item paths are made relative to, and it is also
        // recorded as the history source.
        var rootRemote = BuildRootRemote(config, request.BaseEntry);
        var processed = 0;
        var success = 0;
        var failed = 0;

        foreach (var folderRemote in request.FolderRemotes ?? [])
        {
            // Selection for a folder runs outside the per-item try block, so a listing exception
            // ends the whole command through RunAsync's handler.
            var versions = string.Equals(config.Provider, "azure", StringComparison.OrdinalIgnoreCase)
                ? await SelectAzureFolderVersionsAsync(config, folderRemote, rootRemote, request.DestinationRoot, cutoff, cancellationToken)
                : await SelectS3FolderVersionsAsync(config, folderRemote, rootRemote, request.DestinationRoot, cutoff, cancellationToken);

            foreach (var item in versions)
            {
                processed += 1;
                // Index runs on across all folders and then all files in a single sequence.
                Emit(onProgress, "status", new RestoreWorkerPayload { Remote = item.RemotePath, Local = item.LocalTarget, Index = processed });
                try
                {
                    await DownloadSelectedVersionAsync(config, item, cancellationToken);
                    TryApplyTimestamp(item.LocalTarget, item.DisplayTime);
                    success += 1;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed += 1;
                    Emit(onProgress, "fatal", message: ex.Message);
                }
            }
        }

        foreach (var fileItem in request.FileItems ?? [])
        {
            // A file is counted before selection, so a file with no qualifying version still adds
            // to both the total and the failures, but it never gets a status event.
            processed += 1;
            try
            {
                // Both selectors throw when no version exists at or before the cutoff, which is
                // handled here as a per-item failure.
                var item = string.Equals(config.Provider, "azure", StringComparison.OrdinalIgnoreCase)
                    ? await SelectAzureFileVersionAsync(config, fileItem.ParentRemote, fileItem.FileName, rootRemote, request.DestinationRoot, fileItem.RelativePath, cutoff, cancellationToken)
                    : await SelectS3FileVersionAsync(config, fileItem.ParentRemote, fileItem.FileName, rootRemote, request.DestinationRoot, fileItem.RelativePath, cutoff, cancellationToken);
                Emit(onProgress, "status", new RestoreWorkerPayload { Remote = item.RemotePath, Local = item.LocalTarget, Index = processed });
                await DownloadSelectedVersionAsync(config, item, cancellationToken);
                TryApplyTimestamp(item.LocalTarget, item.DisplayTime);
                success += 1;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed += 1;
                Emit(onProgress, "fatal", message: ex.Message);
            }
        }

        Emit(onProgress, "completed", success: success, failed: failed, total: processed);
        var result = new RestoreOperationResult
        {
            IsSuccess = failed == 0,
            ExitCode = failed == 0 ? 0 : 1,
            Message = failed == 0 ? "Timestamp restore completed successfully." : "Timestamp restore finished with errors.",
            SuccessCount = success,
            FailedCount = failed,
            TotalCount = processed
        };
        // The history entry records the root remote and the destination root rather than
        // individual items.
        await _operationHistoryStore.AppendAsync(BuildRestoreEntry(config, "restore_by_timestamp", result.Message, processed, success, failed, rootRemote, request.DestinationRoot ?? string.Empty), cancellationToken);
        return result;
    }

    /// <summary>
    /// Emits no progress and writes no history. The result is always a success unless the catalog
    /// call throws.
    /// </summary>
    private async Task<RestoreOperationResult> ListVersionsAsync(StoredAppConfig config, RestoreOperationRequest request, CancellationToken cancellationToken)
    {
        var versions = await _versionCatalogService.ListVersionsAsync(config, request.ParentRemotePath ?? string.Empty, request.FileName ?? string.Empty, cancellationToken);
        return new RestoreOperationResult
        {
            IsSuccess = true,
            ExitCode = 0,
            Message = versions.Count == 0 ? "No versions found." : "Versions loaded.",
            VersionItems = versions
        };
    }

    private static async Task<StoredAppConfig?> LoadConfigAsync(string path, CancellationToken cancellationToken)
    {
        return await LocalConfigService.LoadFromPathAsync(path, cancellationToken);
    }

    /// <summary>
    /// Example: success 2 and failed 1 gives "partial", 0 and 3 gives "failed", and 0 and 0 gives
    /// "success".
    /// </summary>
    private static OperationHistoryEntry BuildRestoreEntry(StoredAppConfig config, string action, string summary, int total, int success, int failed, string source, string destination)
    {
        var status = failed == 0 ? "success" : success > 0 ? "partial" : "failed";
        // The timestamp uses the round-trip "O" format in UTC.
        return new OperationHistoryEntry
        {
            TimestampUtc = DateTime.UtcNow.ToString("O"),
            Category = "restore",
            Action = action,
            Status = status,
            Summary = summary,
            Source = source,
            Target = destination,
            Provider = config.Provider ?? string.Empty,
            TotalCount = total,
            SuccessCount = success,
            FailedCount = failed,
            Detail = "Destination: " + destination,
        };
    }

    /// <summary>
    /// Example: remote name "RV", bucket "data" and subfolder "/photos/" give "RV:data/photos".
    /// Without a subfolder the result is "RV:data". BucketName is trimmed directly, so it must not
    /// be null.
    /// </summary>
    private static string BuildRootRemote(StoredAppConfig config, RestoreBaseEntry? baseEntry)
    {
        var remoteName = RemoteName(config);
        var bucket = config.BucketName.Trim();
        var subFolder = (baseEntry?.SubFolder ?? string.Empty).Trim().Trim('/');
        return string.IsNullOrWhiteSpace(subFolder) ? $"{remoteName}:{bucket}" : $"{remoteName}:{bucket}/{subFolder}";
    }

    /// <summary>
    /// Every remote path in this class is built with this prefix, which keeps the slicing against
    /// rootRemote consistent.
    /// </summary>
    private static string RemoteName(StoredAppConfig config) =>
        string.IsNullOrWhiteSpace(config.RemoteName) ? "RemoteVault" : config.RemoteName.Trim();

    private static string BuildRelativePathFromRoot(string rootRemote, string parentRemotePath, string fileName)
    {
        // Appending "/" to the root stops a root of "docs" from matching "docs2/x". The match
        // ignores case.
        var fullRemote = (parentRemotePath.TrimEnd('/') + "/" + fileName).Replace("\\", "/");
        var normalizedRoot = (rootRemote ?? string.Empty).Trim().TrimEnd('/');
        return fullRemote.StartsWith(normalizedRoot + "/", StringComparison.OrdinalIgnoreCase)
            ? fullRemote[(normalizedRoot.Length + 1)..]
            : fileName;
    }

    /// <summary>
    /// Current or untimed versions go to destinationRoot joined with the relative path. Other
    /// versions get "-v" plus a stamp inserted before the extension, so report.pdf becomes
    /// report-v&lt;stamp&gt;.pdf beside any current copy.
    /// </summary>
    private static string BuildVersionRestoreOutputPath(string destinationRoot, string relativePath, string displayTime, bool isCurrent)
    {
        var relative = relativePath.Replace("/", Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal);
        if (isCurrent || string.IsNullOrWhiteSpace(displayTime))
        {
            var current = Path.Combine(destinationRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(current)!);
            return current;
        }

        var dir = Path.GetDirectoryName(relative) ?? string.Empty;
        var file = Path.GetFileName(relative);
        var ext = Path.GetExtension(file);
        // A file with no extension has an empty ext, so the whole name is kept.
        var withoutExt = file[..^ext.Length];
        // Colons are removed and spaces turned into hyphens so the display time can appear in a
        // file name.
        var stamp = displayTime.Replace(":", string.Empty).Replace(" ", "-");
        var versioned = withoutExt + "-v" + stamp + ext;
        var output = string.IsNullOrWhiteSpace(dir) ? Path.Combine(destinationRoot, versioned) : Path.Combine(destinationRoot, dir, versioned);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        return output;
    }

    /// <summary>
    /// Passing a null version downloads the current object or blob.
    /// </summary>
    private static async Task RestoreCurrentFileAsync(StoredAppConfig config, string remoteItemPath, string localTarget, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(localTarget)!);
        if (string.Equals(config.Provider, "azure", StringComparison.OrdinalIgnoreCase))
            await DownloadAzureBlobAsync(config, remoteItemPath, localTarget, null, cancellationToken);
        else
            await DownloadS3ObjectAsync(config, remoteItemPath, localTarget, null, cancellationToken);
    }

    /// <summary>
    /// Returns how many children were downloaded. A child's local path is its remote path with the
    /// folder path and one slash sliced off. Example: folder "RV:data/docs/" and child
    /// "RV:data/docs/a/b.txt" give "a/b.txt" under localTarget. This relies on remoteItemPath using
    /// the same "name:bucket/key" form as the listed items. A failed child download throws out
    /// after earlier children are already written.
    /// </summary>
    private static async Task<int> RestoreDirectoryCurrentAsync(StoredAppConfig config, string remoteItemPath, string localTarget, CancellationToken cancellationToken)
    {
        // The local folder is created even when the remote folder turns out to be empty.
        Directory.CreateDirectory(localTarget);
        var restored = 0;
        if (string.Equals(config.Provider, "azure", StringComparison.OrdinalIgnoreCase))
        {
            var items = await ListAzureCurrentItemsAsync(config, remoteItemPath, cancellationToken);
            foreach (var item in items)
            {
                var relative = item.RemotePath[(remoteItemPath.TrimEnd('/').Length + 1)..];
                var target = Path.Combine(localTarget, relative.Replace("/", Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal));
                await DownloadAzureBlobAsync(config, item.RemotePath, target, null, cancellationToken);
                restored += 1;
            }
        }
        else
        {
            var items = await ListS3CurrentItemsAsync(config, remoteItemPath, cancellationToken);
            foreach (var item in items)
            {
                var relative = item.RemotePath[(remoteItemPath.TrimEnd('/').Length + 1)..];
                var target = Path.Combine(localTarget, relative.Replace("/", Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal));
                await DownloadS3ObjectAsync(config, item.RemotePath, target, null, cancellationToken);
                restored += 1;
            }
        }
        return restored;
    }

    private static async Task RestoreS3VersionAsync(StoredAppConfig config, string parentRemotePath, string fileName, string outputPath, string versionId, CancellationToken cancellationToken)
    {
        var remotePath = parentRemotePath.TrimEnd('/') + "/" + fileName;
        // A blank version id becomes null so that the request targets the current object.
        await DownloadS3ObjectAsync(config, remotePath, outputPath, string.IsNullOrWhiteSpace(versionId) ? null : versionId, cancellationToken);
    }

    private static async Task RestoreAzureVersionAsync(StoredAppConfig config, string parentRemotePath, string fileName, string outputPath, string versionId, CancellationToken cancellationToken)
    {
        var remotePath = parentRemotePath.TrimEnd('/') + "/" + fileName;
        await DownloadAzureBlobAsync(config, remotePath, outputPath, string.IsNullOrWhiteSpace(versionId) ? null : versionId, cancellationToken);
    }

    private static async Task DownloadSelectedVersionAsync(StoredAppConfig config, SelectedRestoreItem item, CancellationToken cancellationToken)
    {
        if (string.Equals(config.Provider, "azure", StringComparison.OrdinalIgnoreCase))
            await DownloadAzureBlobAsync(config, item.RemotePath, item.LocalTarget, item.VersionId, cancellationToken);
        else
            await DownloadS3ObjectAsync(config, item.RemotePath, item.LocalTarget, item.VersionId, cancellationToken);
    }

    /// <summary>
    /// A new client is created and disposed on every call. File.Create overwrites any existing file
    /// at outputPath.
    /// </summary>
    private static async Task DownloadS3ObjectAsync(StoredAppConfig config, string remotePath, string outputPath, string? versionId, CancellationToken cancellationToken)
    {
        if (!NativeStorageSupport.TryParseRemotePath(remotePath, out var bucketName, out var key))
            throw new InvalidOperationException("Invalid remote path '" + remotePath + "'.");

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        using var client = NativeStorageSupport.CreateS3Client(config);
        using var response = await client.GetObjectAsync(new GetObjectRequest { BucketName = bucketName, Key = key, VersionId = versionId }, cancellationToken);
        await using var output = File.Create(outputPath);
        await response.ResponseStream.CopyToAsync(output, cancellationToken);
    }

    private static async Task DownloadAzureBlobAsync(StoredAppConfig config, string remotePath, string outputPath, string? versionId, CancellationToken cancellationToken)
    {
        if (!NativeStorageSupport.TryParseRemotePath(remotePath, out var containerName, out var blobName))
            throw new InvalidOperationException("Invalid remote path '" + remotePath + "'.");

        var container = NativeStorageSupport.CreateAzureContainerClient(config, containerName);
        // WithVersion makes the download read that exact blob version instead of the current one.
        var blobClient = string.IsNullOrWhiteSpace(versionId) ? container.GetBlobClient(blobName) : container.GetBlobClient(blobName).WithVersion(versionId);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        await blobClient.DownloadToAsync(outputPath, cancellationToken);
    }

    /// <summary>
    /// Pages through ListVersions using the key and version-id markers until the response is no
    /// longer truncated, keeping the newest version of each key at or before the cutoff. An
    /// unparseable folder path returns an empty list, which restores nothing and counts no
    /// failures.
    /// </summary>
    private static async Task<List<SelectedRestoreItem>> SelectS3FolderVersionsAsync(StoredAppConfig config, string folderRemote, string rootRemote, string destinationRoot, DateTime cutoff, CancellationToken cancellationToken)
    {
        if (!NativeStorageSupport.TryParseRemotePath(folderRemote, out var bucketName, out var prefix))
            return [];

        // A prefix of "docs" becomes "docs/", which keeps out keys such as "docs2/x". A blank
        // prefix lists the whole bucket.
        var prefixValue = string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix.Trim('/') + "/";
        using var client = NativeStorageSupport.CreateS3Client(config);
        var grouped = new Dictionary<string, S3ObjectVersion>(StringComparer.Ordinal);
        string? keyMarker = null;
        string? versionIdMarker = null;
        ListVersionsResponse page;
        do
        {
            page = await client.ListVersionsAsync(new ListVersionsRequest
            {
                BucketName = bucketName,
                Prefix = prefixValue,
                KeyMarker = keyMarker,
                VersionIdMarker = versionIdMarker,
                MaxKeys = 1000,
            }, cancellationToken);

            // Delete markers take part in the grouping, so a deletion at or before the cutoff
            // hides older versions. Example: with v1 at 10:00 and a delete marker at 11:00, a
            // cutoff of 12:00 restores nothing, while a cutoff of 10:30 restores v1.
            foreach (var version in page.Versions.Where(v => v.LastModified.ToLocalTime() <= cutoff))
            {
                // The comparison is strict, so when two versions have the same LastModified the
                // first one seen is kept.
                if (!grouped.TryGetValue(version.Key, out var existing) || version.LastModified > existing.LastModified)
                    grouped[version.Key] = version;
            }

            keyMarker = page.NextKeyMarker;
            versionIdMarker = page.NextVersionIdMarker;
        }
        while (page.IsTruncated);

        // Keys whose newest qualifying entry is a delete marker are dropped here. Sorting by key
        // gives a stable progress order.
        return grouped.Values.Where(item => !item.IsDeleteMarker).OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase).Select(item =>
        {
            var remote = $"{RemoteName(config)}:{bucketName}/{item.Key}";
            // This slice requires the remote path to begin with rootRemote followed by a
            // separator. Example: root "RV:data/photos" and remote "RV:data/photos/2/x.jpg" give
            // "2/x.jpg".
            var relative = remote[(rootRemote.TrimEnd('/').Length + 1)..];
            return new SelectedRestoreItem
            {
                RemotePath = remote,
                VersionId = item.VersionId,
                RelativePath = relative,
                LocalTarget = Path.Combine(destinationRoot, relative.Replace("/", Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)),
                DisplayTime = item.LastModified.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            };
        }).ToList();
    }

    /// <summary>
    /// BlobStates.Version enumerates every blob version under the prefix, and the newest one at or
    /// before the cutoff is kept for each name. Unlike the S3 path, there is no delete-marker
    /// filtering.
    /// </summary>
    private static async Task<List<SelectedRestoreItem>> SelectAzureFolderVersionsAsync(StoredAppConfig config, string folderRemote, string rootRemote, string destinationRoot, DateTime cutoff, CancellationToken cancellationToken)
    {
        if (!NativeStorageSupport.TryParseRemotePath(folderRemote, out var containerName, out var prefix))
            return [];

        var prefixValue = string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix.Trim('/') + "/";
        var container = NativeStorageSupport.CreateAzureContainerClient(config, containerName);
        var grouped = new Dictionary<string, Azure.Storage.Blobs.Models.BlobItem>(StringComparer.Ordinal);
        await foreach (var item in container.GetBlobsAsync(Azure.Storage.Blobs.Models.BlobTraits.None, Azure.Storage.Blobs.Models.BlobStates.Version, prefixValue, cancellationToken))
        {
            // The lifted comparison is false when LastModified is null, so versions without a
            // timestamp are skipped.
            if (!(item.Properties.LastModified?.ToLocalTime() <= cutoff))
                continue;
            if (!grouped.TryGetValue(item.Name, out var existing) || (item.Properties.LastModified ?? DateTimeOffset.MinValue) > (existing.Properties.LastModified ?? DateTimeOffset.MinValue))
                grouped[item.Name] = item;
        }

        return grouped.Values.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).Select(item =>
        {
            var remote = $"{RemoteName(config)}:{containerName}/{item.Name}";
            var relative = remote[(rootRemote.TrimEnd('/').Length + 1)..];
            return new SelectedRestoreItem
            {
                RemotePath = remote,
                VersionId = item.VersionId,
                RelativePath = relative,
                LocalTarget = Path.Combine(destinationRoot, relative.Replace("/", Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)),
                DisplayTime = NativeStorageSupport.FormatModified(item.Properties.LastModified),
            };
        }).ToList();
    }

    /// <summary>
    /// Listing by Prefix = key also returns longer keys such as "a.txt.bak", so only exact key
    /// matches are considered. The method throws when nothing qualifies or when the newest
    /// qualifying entry is a delete marker. The local target comes from the caller's relativePath.
    /// </summary>
    private static async Task<SelectedRestoreItem> SelectS3FileVersionAsync(StoredAppConfig config, string parentRemotePath, string fileName, string rootRemote, string destinationRoot, string relativePath, DateTime cutoff, CancellationToken cancellationToken)
    {
        if (!NativeStorageSupport.TryParseRemotePath(parentRemotePath, out var bucketName, out var prefix))
            throw new InvalidOperationException("Invalid remote path '" + parentRemotePath + "'.");

        // Unlike the folder selectors, the prefix is joined without trimming slashes.
        var key = string.IsNullOrWhiteSpace(prefix) ? fileName : prefix + "/" + fileName;
        using var client = NativeStorageSupport.CreateS3Client(config);
        string? keyMarker = null;
        string? versionIdMarker = null;
        S3ObjectVersion? selected = null;
        ListVersionsResponse page;
        do
        {
            page = await client.ListVersionsAsync(new ListVersionsRequest { BucketName = bucketName, Prefix = key, KeyMarker = keyMarker, VersionIdMarker = versionIdMarker, MaxKeys = 100 }, cancellationToken);
            foreach (var version in page.Versions.Where(v => string.Equals(v.Key, key, StringComparison.Ordinal) && v.LastModified.ToLocalTime() <= cutoff))
            {
                if (selected is null || version.LastModified > selected.LastModified)
                    selected = version;
            }

            keyMarker = page.NextKeyMarker;
            versionIdMarker = page.NextVersionIdMarker;
        }
        while (page.IsTruncated);

        if (selected is null || selected.IsDeleteMarker)
            throw new InvalidOperationException($"No version of '{fileName}' exists on or before {cutoff:yyyy-MM-dd HH:mm:ss}.");

        return new SelectedRestoreItem
        {
            RemotePath = $"{RemoteName(config)}:{bucketName}/{key}",
            VersionId = selected.VersionId,
            RelativePath = relativePath,
            DisplayTime = selected.LastModified.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            LocalTarget = Path.Combine(destinationRoot, relativePath.Replace("/", Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)),
        };
    }

    private static async Task<SelectedRestoreItem> SelectAzureFileVersionAsync(StoredAppConfig config, string parentRemotePath, string fileName, string rootRemote, string destinationRoot, string relativePath, DateTime cutoff, CancellationToken cancellationToken)
    {
        if (!NativeStorageSupport.TryParseRemotePath(parentRemotePath, out var containerName, out var prefix))
            throw new InvalidOperationException("Invalid remote path '" + parentRemotePath + "'.");

        // This builds the exact blob name. The listing below also uses it as a prefix, so longer
        // names are skipped by the exact-name check.
        var key = string.IsNullOrWhiteSpace(prefix) ? fileName : prefix + "/" + fileName;
        var container = NativeStorageSupport.CreateAzureContainerClient(config, containerName);
        Azure.Storage.Blobs.Models.BlobItem? selected = null;
        await foreach (var item in container.GetBlobsAsync(Azure.Storage.Blobs.Models.BlobTraits.None, Azure.Storage.Blobs.Models.BlobStates.Version, key, cancellationToken))
        {
            if (!string.Equals(item.Name, key, StringComparison.Ordinal))
                continue;
            if (!(item.Properties.LastModified?.ToLocalTime() <= cutoff))
                continue;
            if (selected is null || (item.Properties.LastModified ?? DateTimeOffset.MinValue) > (selected.Properties.LastModified ?? DateTimeOffset.MinValue))
                selected = item;
        }

        if (selected is null)
            throw new InvalidOperationException($"No version of '{fileName}' exists on or before {cutoff:yyyy-MM-dd HH:mm:ss}.");

        return new SelectedRestoreItem
        {
            RemotePath = $"{RemoteName(config)}:{containerName}/{key}",
            VersionId = selected.VersionId,
            RelativePath = relativePath,
            DisplayTime = NativeStorageSupport.FormatModified(selected.Properties.LastModified),
            LocalTarget = Path.Combine(destinationRoot, relativePath.Replace("/", Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)),
        };
    }

    /// <summary>
    /// ListObjectsV2 returns only current objects and is paged with the continuation token. Keys
    /// ending in "/" are folder placeholder objects and are skipped so they are never written as
    /// files.
    /// </summary>
    private static async Task<List<SelectedRestoreItem>> ListS3CurrentItemsAsync(StoredAppConfig config, string folderRemote, CancellationToken cancellationToken)
    {
        if (!NativeStorageSupport.TryParseRemotePath(folderRemote, out var bucketName, out var prefix))
            return [];

        var prefixValue = string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix.Trim('/') + "/";
        using var client = NativeStorageSupport.CreateS3Client(config);
        var results = new List<SelectedRestoreItem>();
        string? continuation = null;
        ListObjectsV2Response page;
        do
        {
            page = await client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucketName, Prefix = prefixValue, ContinuationToken = continuation, MaxKeys = 1000 }, cancellationToken);
            foreach (var item in page.S3Objects!)
            {
                if (!item.Key.EndsWith("/", StringComparison.Ordinal))
                    results.Add(new SelectedRestoreItem { RemotePath = $"{RemoteName(config)}:{bucketName}/{item.Key}", DisplayTime = item.LastModified.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") });
            }
            continuation = page.NextContinuationToken;
        }
        while (page.IsTruncated);
        return results;
    }

    private static async Task<List<SelectedRestoreItem>> ListAzureCurrentItemsAsync(StoredAppConfig config, string folderRemote, CancellationToken cancellationToken)
    {
        if (!NativeStorageSupport.TryParseRemotePath(folderRemote, out var containerName, out var prefix))
            return [];

        var prefixValue = string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix.Trim('/') + "/";
        var container = NativeStorageSupport.CreateAzureContainerClient(config, containerName);
        var items = new List<SelectedRestoreItem>();
        // BlobStates.None lists current blobs only. Names are not filtered for folder
        // placeholders.
        await foreach (var item in container.GetBlobsAsync(Azure.Storage.Blobs.Models.BlobTraits.None, Azure.Storage.Blobs.Models.BlobStates.None, prefixValue, cancellationToken))
            items.Add(new SelectedRestoreItem { RemotePath = $"{RemoteName(config)}:{containerName}/{item.Name}", DisplayTime = NativeStorageSupport.FormatModified(item.Properties.LastModified) });
        return items;
    }

    /// <summary>
    /// Returns without doing anything when the file is missing or the time is blank or unparseable.
    /// Parsing uses the current culture. The write and access times are set, and the creation time
    /// is left unchanged.
    /// </summary>
    private static void TryApplyTimestamp(string path, string? displayTime)
    {
        if (string.IsNullOrWhiteSpace(displayTime) || !File.Exists(path)) return;
        if (DateTime.TryParse(displayTime, out var value))
        {
            File.SetLastWriteTime(path, value);
            File.SetLastAccessTime(path, value);
        }
    }

    private static RestoreOperationResult Fail(string message, int exitCode) => new()
    {
        IsSuccess = false,
        ExitCode = exitCode,
        Message = message
    };

    /// <summary>
    /// Does nothing when no callback is supplied. Listeners always receive a non-null payload,
    /// because a missing one is replaced with an empty payload.
    /// </summary>
    private static void Emit(Action<RestoreWorkerEvent>? callback, string eventName, RestoreWorkerPayload? payload = null, bool? ok = null, string? message = null, int? success = null, int? failed = null, int? total = null, string? destination = null)
    {
        callback?.Invoke(new RestoreWorkerEvent
        {
            EventName = eventName,
            Payload = payload ?? new RestoreWorkerPayload(),
            Ok = ok,
            Message = message,
            Success = success,
            Failed = failed,
            Total = total,
            Destination = destination
        });
    }

    /// <summary>
    /// Items from the current-object listings set only RemotePath and DisplayTime. A null VersionId
    /// means the current version is downloaded.
    /// </summary>
    private sealed class SelectedRestoreItem
    {
        public string RemotePath { get; init; } = string.Empty;
        public string RelativePath { get; init; } = string.Empty;
        public string LocalTarget { get; init; } = string.Empty;
        public string? VersionId { get; init; }
        public string? DisplayTime { get; init; }
    }
}
