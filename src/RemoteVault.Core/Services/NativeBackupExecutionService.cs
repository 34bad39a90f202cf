/*
 * Runs a file-level backup of configured local folders to S3 or Azure Blob storage and reports
 * progress through an optional callback. RunAsync loads the config, builds one source per selected
 * folder, then handles each source in turn. For each source, ScanAsync walks the folder and
 * compares files against a per-source manifest to find changed files. UploadFileAsync then sends
 * each changed file, unless the remote copy already has the same size and MD5. Files that were
 * uploaded or found identical are marked in the manifest, and the per-source results are saved to
 * the backup state store and to one operation history entry.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Azure;
using Azure.Storage.Blobs.Models;

namespace RemoteVault.Core.Services;

public sealed class NativeBackupExecutionService : IBackupExecutionService
{
    /// <summary>
    /// Object metadata name that holds the hex MD5 written by this service on S3 uploads; the skip
    /// check in UploadS3Async reads it back.
    /// </summary>
    private const string S3HashMetadataKey = "rv-md5";
    /// <summary>
    /// Azure counterpart of the S3 hash key; Azure metadata names must be valid C# identifiers,
    /// hence the underscore instead of a hyphen.
    /// </summary>
    private const string AzureHashMetadataKey = "rv_md5";

    private readonly IBackupStateStore _backupStateStore;
    private readonly IOperationHistoryStore _operationHistoryStore;

    public NativeBackupExecutionService(
        IBackupStateStore backupStateStore,
        IOperationHistoryStore operationHistoryStore)
    {
        _backupStateStore = backupStateStore;
        _operationHistoryStore = operationHistoryStore;
    }

    /// <summary>
    /// Returns exit code -1 for a missing config file, -2 for an unreadable config and -3 when no
    /// sources match. It returns 0 when every source succeeded and 1 otherwise. Cancellation
    /// surfaces as an exception, so state and history are saved only when the loop over sources
    /// finishes.
    /// </summary>
    public async Task<BackupExecutionResult> RunAsync(
        BackupExecutionRequest request,
        Action<BackupProgressEvent>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // No progress events are emitted on this path or the invalid-config path; only the
        // no-sources case below sends a "finished" event.
        if (string.IsNullOrWhiteSpace(request.ConfigPath) || !File.Exists(request.ConfigPath))
        {
            return new BackupExecutionResult
            {
                IsSuccess = false,
                Message = $"Config file not found: {request.ConfigPath}",
                ExitCode = -1
            };
        }

        var config = await LoadConfigAsync(request.ConfigPath, cancellationToken).ConfigureAwait(false);

        if (config is null)
        {
            return new BackupExecutionResult
            {
                IsSuccess = false,
                Message = "Configuration is missing or invalid.",
                ExitCode = -2
            };
        }

        // An empty list also results when the config has no bucket name, so that case ends with
        // exit code -3 as well.
        var sources = BuildSources(config, request.SelectedLocalPaths);

        if (sources.Count == 0)
        {
            Emit(onProgress, "finished", new BackupProgressPayload
            {
                Ok = false
            }, ok: false, message: "No backup sources matched the request.");

            return new BackupExecutionResult
            {
                IsSuccess = false,
                Message = "No backup sources matched the request.",
                ExitCode = -3
            };
        }

        var backupState = await _backupStateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // The stored history is copied so new entries can be appended and the whole list written
        // back by SaveAsync after all sources are processed.
        var history = backupState.History.ToList();
        var overallSuccess = true;
        // Holds only this run's entries; BuildOperationEntry counts successes and failures from
        // it, not from the full stored history.
        var runHistory = new List<BackupHistoryEntry>();

        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var scanResult = await ScanAsync(source, config.ExcludePatterns, onProgress, cancellationToken).ConfigureAwait(false);
            Emit(onProgress, "start_entry", new BackupProgressPayload
            {
                LocalPath = source.LocalPath,
                RemoteDest = source.RemotePath,
                Index = source.Index,
                TotalSources = sources.Count,
                FilesTotal = scanResult.ChangedFiles.Count,
                BytesTotal = scanResult.BytesTotal
            });

            // A scan error fails this source and the overall run, but the loop moves on to the
            // remaining sources.
            if (scanResult.Error is not null)
            {
                overallSuccess = false;
                history.Add(new BackupHistoryEntry
                {
                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    LocalPath = source.LocalPath,
                    RemoteDest = source.RemotePath,
                    Changed = 0,
                    Result = "Failed",
                    Message = scanResult.Error
                });
                runHistory.Add(history[^1]);
                Emit(onProgress, "end_entry", new BackupProgressPayload
                {
                    LocalPath = source.LocalPath,
                    RemoteDest = source.RemotePath,
                    Result = "Failed",
                    Message = scanResult.Error,
                    ChangedFiles = Array.Empty<string>()
                });
                continue;
            }

            // No changed files means the manifest already matched every scanned file, so the
            // source is recorded as OK with nothing uploaded.
            if (scanResult.ChangedFiles.Count == 0)
            {
                history.Add(new BackupHistoryEntry
                {
                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    LocalPath = source.LocalPath,
                    RemoteDest = source.RemotePath,
                    Changed = 0,
                    Result = "OK",
                    Message = "No changes"
                });
                runHistory.Add(history[^1]);
                Emit(onProgress, "end_entry", new BackupProgressPayload
                {
                    LocalPath = source.LocalPath,
                    RemoteDest = source.RemotePath,
                    Result = "OK",
                    ChangedFiles = Array.Empty<string>()
                });
                continue;
            }

            var uploadedFiles = new List<BackupFileCandidate>();
            var skippedFiles = new List<BackupFileCandidate>();
            // Set to false by any single failing file; the other files of the source are still
            // attempted.
            var sourceSucceeded = true;

            foreach (var file in scanResult.ChangedFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    Emit(onProgress, "rclone_stats", new BackupProgressPayload
                    {
                        Message = $"Uploading: {file.RelativePath}"
                    });

                    // A false result means the remote object already matched by size and MD5, so
                    // the file counts as skipped rather than uploaded.
                    if (await UploadFileAsync(config, source, file, cancellationToken).ConfigureAwait(false))
                    {
                        uploadedFiles.Add(file);
                        Emit(onProgress, "rclone_stats", new BackupProgressPayload
                        {
                            Message = $"Uploaded: {file.RelativePath}"
                        });
                    }
                    else
                    {
                        skippedFiles.Add(file);
                        Emit(onProgress, "rclone_stats", new BackupProgressPayload
                        {
                            Message = $"Skipped (identical in remote storage): {file.RelativePath}"
                        });
                    }
                }
                catch (Exception exception)
                {
                    // Any exception from one file is reported and swallowed, so the file is
                    // neither uploaded nor marked in the manifest and shows up as changed on the
                    // next scan.
                    sourceSucceeded = false;
                    overallSuccess = false;
                    Emit(onProgress, "rclone_stats", new BackupProgressPayload
                    {
                        Message = $"Failed: {file.RelativePath} ({exception.Message})"
                    });
                }
            }

            // Skipped files are marked too, because the remote copy matches and they should not be
            // rechecked next run; failed files are left out.
            var resolvedFiles = uploadedFiles.Concat(skippedFiles).ToList();

            if (resolvedFiles.Count > 0)
            {
                // Opens the same manifest file the scan used and tags the rows with the scan's
                // RunId.
                using var manifestStore = new NativeBackupManifestStore(scanResult.ManifestPath);
                manifestStore.MarkUploadedMany(resolvedFiles.Select(file => new ManifestUploadedRow
                {
                    RelativePath = file.RelativePath,
                    Size = file.Size,
                    ModifiedTimeNs = file.ModifiedTimeNs
                }), scanResult.RunId);
            }

            var result = sourceSucceeded ? "OK" : "Failed";
            // Changed counts only real uploads. For example, 10 changed files with 7 uploaded, 3
            // identical and no failures gives Changed 7 and the "3 file(s) already up to date"
            // message.
            history.Add(new BackupHistoryEntry
            {
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                LocalPath = source.LocalPath,
                RemoteDest = source.RemotePath,
                Changed = uploadedFiles.Count,
                Result = result,
                Message = sourceSucceeded
                    ? skippedFiles.Count > 0
                        ? $"Backup completed ({skippedFiles.Count} file(s) already up to date in remote storage)"
                        : "Backup completed"
                    : "Some files failed to upload"
            });
            runHistory.Add(history[^1]);

            Emit(onProgress, "end_entry", new BackupProgressPayload
            {
                LocalPath = source.LocalPath,
                RemoteDest = source.RemotePath,
                Result = result,
                ChangedFiles = uploadedFiles.Select(file => file.RelativePath).ToArray()
            });
        }

        var lastStatus = new BackupStatusSnapshot
        {
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Success = overallSuccess
        };

        // The last status and history are written before the operation entry is appended, so if
        // the first call throws, no operation entry is added.
        await _backupStateStore.SaveAsync(history, lastStatus, cancellationToken).ConfigureAwait(false);
        await _operationHistoryStore.AppendAsync(
            BuildOperationEntry(config, sources.Count, runHistory, overallSuccess),
            cancellationToken).ConfigureAwait(false);

        Emit(onProgress, "finished", new BackupProgressPayload
        {
            Ok = overallSuccess
        }, ok: overallSuccess, message: overallSuccess ? "Backup completed successfully." : "Backup completed with errors.");

        return new BackupExecutionResult
        {
            IsSuccess = overallSuccess,
            ExitCode = overallSuccess ? 0 : 1,
            Message = overallSuccess
                ? "Backup completed successfully."
                : "Backup completed with errors."
        };
    }

    /// <summary>
    /// Status becomes "success" when all sources were OK. It is "partial" when some failed and at
    /// least one was OK, for example 3 sources with 1 failed, giving SuccessCount 2 and FailedCount
    /// 1. It is "failed" when no source was OK.
    /// </summary>
    private static OperationHistoryEntry BuildOperationEntry(
        StoredAppConfig config,
        int sourceCount,
        IReadOnlyList<BackupHistoryEntry> runHistory,
        bool overallSuccess)
    {
        var changedCount = runHistory.Sum(item => item.Changed);
        // Any result other than "OK", compared case-insensitively, counts as a failure.
        var failedCount = runHistory.Count(item => !string.Equals(item.Result, "OK", StringComparison.OrdinalIgnoreCase));
        var successCount = runHistory.Count - failedCount;
        var status = overallSuccess ? "success" : successCount > 0 ? "partial" : "failed";
        var summary = overallSuccess
            ? $"Backup completed for {sourceCount} source(s)."
            : $"Backup completed with issues across {sourceCount} source(s).";

        return new OperationHistoryEntry
        {
            TimestampUtc = DateTime.UtcNow.ToString("O"),
            Category = "backup",
            Action = "run",
            Status = status,
            Summary = summary,
            Source = $"{sourceCount} source(s)",
            Target = string.IsNullOrWhiteSpace(config.BucketName) ? "No target" : config.BucketName,
            Provider = config.Provider ?? string.Empty,
            TotalCount = sourceCount,
            SuccessCount = successCount,
            FailedCount = failedCount,
            Detail = $"Changed files: {changedCount}"
        };
    }

    private static async Task<StoredAppConfig?> LoadConfigAsync(string configPath, CancellationToken cancellationToken)
    {
        return await LocalConfigService.LoadFromPathAsync(configPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns sources in config order, numbering only the included folders from 1. An empty
    /// selection list means every configured folder is included.
    /// </summary>
    private static List<BackupSourceContext> BuildSources(
        StoredAppConfig config,
        IReadOnlyList<string> selectedLocalPaths)
    {
        // Selected paths are normalized the same way as config paths so that relative paths,
        // surrounding spaces and letter case do not prevent a match.
        var selected = new HashSet<string>(
            selectedLocalPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Select(NormalizeLocalPath),
            StringComparer.OrdinalIgnoreCase);

        // The remote name is used only in the display path RemotePath, not in the bucket or key
        // used for uploads.
        var remoteName = string.IsNullOrWhiteSpace(config.RemoteName) ? "RemoteVault" : config.RemoteName.Trim();
        var bucketOrContainer = (config.BucketName ?? string.Empty).Trim();
        var sources = new List<BackupSourceContext>();

        // Without a bucket or container nothing can be uploaded, so no sources are returned at
        // all.
        if (string.IsNullOrWhiteSpace(bucketOrContainer))
        {
            return sources;
        }

        var index = 0;
        foreach (var folder in config.BackupFolders ?? [])
        {
            if (string.IsNullOrWhiteSpace(folder.LocalPath))
            {
                continue;
            }

            var normalizedLocalPath = NormalizeLocalPath(folder.LocalPath);
            // Blank config paths were skipped above; duplicates in the config are not merged and
            // would produce two sources.
            if (selected.Count > 0 && !selected.Contains(normalizedLocalPath))
            {
                continue;
            }

            index++;
            var normalizedRemotePrefix = NormalizeRemotePrefix(folder.RemoteSubfolder);
            // For example, remote "RemoteVault", bucket "data" and subfolder "\docs\" give prefix
            // "docs" and RemotePath "RemoteVault:data/docs".
            var remotePath = string.IsNullOrWhiteSpace(normalizedRemotePrefix)
                ? $"{remoteName}:{bucketOrContainer}"
                : $"{remoteName}:{bucketOrContainer}/{normalizedRemotePrefix}";

            sources.Add(new BackupSourceContext
            {
                Index = index,
                LocalPath = normalizedLocalPath,
                BucketOrContainer = bucketOrContainer,
                RemotePrefix = normalizedRemotePrefix,
                RemotePath = remotePath
            });
        }

        return sources;
    }

    /// <summary>
    /// Runs on the thread pool because directory enumeration and manifest access are synchronous.
    /// Every error except cancellation becomes an Error result instead of an exception.
    /// </summary>
    private static Task<BackupScanResult> ScanAsync(
        BackupSourceContext source,
        IReadOnlyList<string> excludePatterns,
        Action<BackupProgressEvent>? onProgress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            if (!Directory.Exists(source.LocalPath))
            {
                return new BackupScanResult
                {
                    Error = $"Source folder not found or not accessible: {source.LocalPath}"
                };
            }

            try
            {
                // The manifest location depends on bucket and prefix, so two sources with the same
                // target share one manifest.
                var manifestPath = BackupStorageLayout.GetManifestPath(source.BucketOrContainer, source.RemotePrefix);
                using var manifestStore = new NativeBackupManifestStore(manifestPath);
                // The run id returned here is stamped on every scanned row and passed back to
                // EndRun and later to MarkUploadedMany.
                var runId = manifestStore.BeginRun();
                var changedFiles = new List<BackupFileCandidate>();
                var manifestBatch = new List<ManifestScanRow>();
                long totalBytes = 0;
                var fileIndex = 0;

                foreach (var fileInfo in new DirectoryInfo(source.LocalPath).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Relative paths always use forward slashes so that exclude patterns, manifest
                    // keys and remote keys match on every platform.
                    var relativePath = Path.GetRelativePath(source.LocalPath, fileInfo.FullName).Replace("\\", "/");
                    if (IsExcluded(relativePath, excludePatterns))
                    {
                        continue;
                    }

                    // Ticks are 100-nanosecond units, so multiplying by 100 gives nanoseconds; for
                    // example 5 ticks become 500. This value must match what MarkUploadedMany
                    // stores for the comparison in ProcessManifestBatch.
                    manifestBatch.Add(new ManifestScanRow
                    {
                        RelativePath = relativePath,
                        Size = fileInfo.Length,
                        ModifiedTimeNs = fileInfo.LastWriteTimeUtc.Ticks * 100L,
                        LastSeenRun = runId
                    });

                    // Rows are flushed in batches of 1000 so each manifest lookup covers many
                    // paths at once while memory stays bounded.
                    if (manifestBatch.Count >= 1000)
                    {
                        ProcessManifestBatch(
                            manifestStore,
                            manifestBatch,
                            source,
                            changedFiles,
                            ref totalBytes,
                            ref fileIndex,
                            onProgress);
                    }
                }

                // Flushes the last partial batch; an empty batch returns at once.
                ProcessManifestBatch(
                    manifestStore,
                    manifestBatch,
                    source,
                    changedFiles,
                    ref totalBytes,
                    ref fileIndex,
                    onProgress);

                // Closes the run only after every batch has been upserted; an exception before
                // this point skips EndRun and returns an Error result.
                manifestStore.EndRun(runId);

                return new BackupScanResult
                {
                    ChangedFiles = changedFiles,
                    BytesTotal = totalBytes,
                    ManifestPath = manifestPath,
                    RunId = runId
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new BackupScanResult
                {
                    Error = $"Failed to read source folder {source.LocalPath}: {ex.Message}"
                };
            }
        }, cancellationToken);
    }

    /// <summary>
    /// The provider name "azureblob" or "azure", in any letter case, selects Azure; any other
    /// value, including null, goes to S3.
    /// </summary>
    private static async Task<bool> UploadFileAsync(
        StoredAppConfig config,
        BackupSourceContext source,
        BackupFileCandidate file,
        CancellationToken cancellationToken)
    {
        if (string.Equals(config.Provider, "azureblob", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(config.Provider, "azure", StringComparison.OrdinalIgnoreCase))
        {
            return await UploadAzureAsync(config, source, file, cancellationToken).ConfigureAwait(false);
        }

        return await UploadS3Async(config, source, file, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<bool> UploadS3Async(
        StoredAppConfig config,
        BackupSourceContext source,
        BackupFileCandidate file,
        CancellationToken cancellationToken)
    {
        // A new S3 client is created and disposed for every file.
        using var client = NativeStorageSupport.CreateS3Client(config);

        string? localMd5 = null;

        try
        {
            // A 404 from this metadata request means the object does not exist and goes straight
            // to upload; any other failure propagates and marks the file as failed.
            var metadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest
            {
                BucketName = source.BucketOrContainer,
                Key = file.RemoteKey
            }, cancellationToken).ConfigureAwait(false);

            // The file is hashed only when sizes match, since a different size already proves the
            // content differs.
            if (metadata.ContentLength == file.Size)
            {
                localMd5 = await ComputeMd5Async(file.FullPath, cancellationToken).ConfigureAwait(false);
                var remoteMd5 = metadata.Metadata[S3HashMetadataKey];

                if (!string.IsNullOrEmpty(remoteMd5) &&
                    string.Equals(remoteMd5, localMd5, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // A single-part upload's ETag is the content MD5, while a multipart ETag contains
                // a '-' and cannot be compared, so the check is skipped for those.
                var remoteEtag = metadata.ETag?.Trim('"');
                if (!string.IsNullOrEmpty(remoteEtag) &&
                    !remoteEtag.Contains('-') &&
                    string.Equals(remoteEtag, localMd5, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }
        catch (AmazonS3Exception exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
        }

        // The hash is computed here only if the size check above did not already compute it.
        localMd5 ??= await ComputeMd5Async(file.FullPath, cancellationToken).ConfigureAwait(false);

        using var transferUtility = new TransferUtility(client);

        var uploadRequest = new TransferUtilityUploadRequest
        {
            BucketName = source.BucketOrContainer,
            Key = file.RemoteKey,
            FilePath = file.FullPath
        };
        // Storing the MD5 lets the next run skip this file by metadata even when the ETag is a
        // multipart one.
        uploadRequest.Metadata.Add(S3HashMetadataKey, localMd5);

        await transferUtility.UploadAsync(uploadRequest, cancellationToken).ConfigureAwait(false);

        return true;
    }

    /// <summary>
    /// Follows the same flow as UploadS3Async: a 404 means upload, a size match triggers hashing,
    /// and a matching stored hash or service hash means skip.
    /// </summary>
    private static async Task<bool> UploadAzureAsync(
        StoredAppConfig config,
        BackupSourceContext source,
        BackupFileCandidate file,
        CancellationToken cancellationToken)
    {
        var container = NativeStorageSupport.CreateAzureContainerClient(config, source.BucketOrContainer);
        var blob = container.GetBlobClient(file.RemoteKey);

        string? localMd5 = null;

        try
        {
            var properties = await blob.GetPropertiesAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

            // Hashing is skipped when the remote blob's length already differs from the local
            // size.
            if (properties.Value.ContentLength == file.Size)
            {
                localMd5 = await ComputeMd5Async(file.FullPath, cancellationToken).ConfigureAwait(false);

                // This compares the hash stored by an earlier upload from this service.
                if (properties.Value.Metadata.TryGetValue(AzureHashMetadataKey, out var metadataValue) &&
                    string.Equals(metadataValue, localMd5, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // ContentHash holds the MD5 bytes; converting them to hex makes them comparable
                // with the local hex string.
                var remoteHash = properties.Value.ContentHash;
                if (remoteHash is { Length: > 0 } &&
                    string.Equals(Convert.ToHexString(remoteHash), localMd5, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }
        catch (RequestFailedException exception) when (exception.Status == 404)
        {
        }

        // Ensures the hash is computed at most once per file.
        localMd5 ??= await ComputeMd5Async(file.FullPath, cancellationToken).ConfigureAwait(false);

        // The stream stays open until the upload completes and is disposed at the end of the
        // method.
        await using var stream = File.OpenRead(file.FullPath);
        var options = new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders
            {
                ContentType = GetContentType(file.FullPath)
            },
            Metadata = new Dictionary<string, string>
            {
                [AzureHashMetadataKey] = localMd5
            }
        };

        await blob.UploadAsync(stream, options, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns the MD5 as an uppercase hex string; the callers compare it case-insensitively.
    /// </summary>
    private static async Task<string> ComputeMd5Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await MD5.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// A file counts as changed when it has no uploaded row in the manifest, or when its size or
    /// modified time differs from that row. The batch is then upserted and cleared, so the caller
    /// can keep filling the same list.
    /// </summary>
    private static void ProcessManifestBatch(
        NativeBackupManifestStore manifestStore,
        List<ManifestScanRow> batch,
        BackupSourceContext source,
        List<BackupFileCandidate> changedFiles,
        ref long totalBytes,
        ref int fileIndex,
        Action<BackupProgressEvent>? onProgress)
    {
        if (batch.Count == 0)
        {
            return;
        }

        // One lookup covers the whole batch; the result is keyed by relative path.
        var knownRows = manifestStore.GetManyUploaded(batch.Select(row => row.RelativePath).ToArray());

        foreach (var item in batch)
        {
            if (!knownRows.TryGetValue(item.RelativePath, out var known) ||
                known.Size != item.Size ||
                known.ModifiedTimeNs != item.ModifiedTimeNs)
            {
                fileIndex++;
                totalBytes += item.Size;

                changedFiles.Add(new BackupFileCandidate
                {
                    FullPath = Path.Combine(source.LocalPath, item.RelativePath.Replace("/", Path.DirectorySeparatorChar.ToString())),
                    RelativePath = item.RelativePath,
                    RemoteKey = BuildRemoteKey(source.RemotePrefix, item.RelativePath),
                    Size = item.Size,
                    ModifiedTimeNs = item.ModifiedTimeNs
                });

                // Progress fires once per 250 changed files, so 600 changed files give events at
                // 250 and 500; FilesTotal and BytesTotal are running totals so far.
                if (fileIndex % 250 == 0)
                {
                    Emit(onProgress, "file", new BackupProgressPayload
                    {
                        Phase = "scan",
                        LocalPath = source.LocalPath,
                        RemoteDest = source.RemotePath,
                        RelPath = item.RelativePath,
                        Index = fileIndex,
                        FilesTotal = fileIndex,
                        BytesDone = totalBytes,
                        BytesTotal = totalBytes
                    });
                }
            }
        }

        // Scan rows are written only after the comparison, so the lookup above still sees the last
        // uploaded values.
        manifestStore.UpsertScanMany(batch);
        batch.Clear();
    }

    /// <summary>
    /// Returns true if any non-blank pattern matches; null or empty pattern lists exclude nothing.
    /// </summary>
    private static bool IsExcluded(string relativePath, IReadOnlyList<string> patterns)
    {
        if (patterns is null || patterns.Count == 0)
        {
            return false;
        }

        var normalized = relativePath.Replace("\\", "/");
        return patterns
            .Where(pattern => !string.IsNullOrWhiteSpace(pattern))
            .Any(pattern => GlobMatch(normalized, pattern.Trim()));
    }

    /// <summary>
    /// The pattern may match at the start of the path or after any '/'. A trailing '/' marks a
    /// directory prefix, and otherwise the match must reach the end of the path.
    /// </summary>
    private static bool GlobMatch(string value, string pattern)
    {
        var normalizedPattern = pattern.Replace("\\", "/");
        // The "**" form must be replaced before "*", or it would become two single-segment
        // wildcards. For example, "*.log" becomes "(^|/)[^/]*\.log$", which matches "a/b/x.log".
        // "bin/" becomes "(^|/)bin/", which matches "src/bin/x.dll".
        var regex = "(^|/)" +
            Regex.Escape(normalizedPattern.TrimEnd('/'))
                .Replace("\\*\\*", ".*")
                .Replace("\\*", "[^/]*")
                .Replace("\\?", ".") +
            (normalizedPattern.EndsWith('/') ? "/" : "$");

        // Matching ignores letter case, so "*.LOG" also excludes "x.log".
        return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Relative paths are resolved against the current working directory.
    /// </summary>
    private static string NormalizeLocalPath(string value)
    {
        return Path.GetFullPath((value ?? string.Empty).Trim());
    }

    /// <summary>
    /// For example, " \a\b\ " becomes "a/b"; null or blank input gives an empty prefix.
    /// </summary>
    private static string NormalizeRemotePrefix(string? value)
    {
        return (value ?? string.Empty).Trim().Replace("\\", "/").Trim('/');
    }

    /// <summary>
    /// For example, prefix "docs" and relative path "x/y.txt" give the key "docs/x/y.txt"; with an
    /// empty prefix the key is "x/y.txt".
    /// </summary>
    private static string BuildRemoteKey(string remotePrefix, string relativePath)
    {
        var normalizedRelative = relativePath.Replace("\\", "/").Trim('/');
        return string.IsNullOrWhiteSpace(remotePrefix)
            ? normalizedRelative
            : $"{remotePrefix}/{normalizedRelative}";
    }

    /// <summary>
    /// Used only for Azure uploads; unknown extensions fall back to "application/octet-stream".
    /// </summary>
    private static string GetContentType(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension switch
        {
            ".txt" => "text/plain",
            ".json" => "application/json",
            ".xml" => "application/xml",
            ".csv" => "text/csv",
            ".pdf" => "application/pdf",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Does nothing when no callback is given; a null payload is replaced with an empty one so
    /// listeners never see null.
    /// </summary>
    private static void Emit(
        Action<BackupProgressEvent>? callback,
        string eventName,
        BackupProgressPayload? payload = null,
        bool? ok = null,
        string? message = null)
    {
        callback?.Invoke(new BackupProgressEvent
        {
            EventName = eventName,
            Payload = payload ?? new BackupProgressPayload(),
            Ok = ok,
            Message = message
        });
    }

    /// <summary>
    /// One configured folder resolved to absolute local path, target bucket or container, and
    /// normalized key prefix; RemotePath is only for display.
    /// </summary>
    private sealed class BackupSourceContext
    {
        public int Index { get; init; }

        public string LocalPath { get; init; } = string.Empty;

        public string BucketOrContainer { get; init; } = string.Empty;

        public string RemotePrefix { get; init; } = string.Empty;

        public string RemotePath { get; init; } = string.Empty;
    }

    /// <summary>
    /// When Error is set, the other members keep their defaults and the caller treats the source as
    /// failed.
    /// </summary>
    private sealed class BackupScanResult
    {
        public List<BackupFileCandidate> ChangedFiles { get; init; } = [];

        public long BytesTotal { get; init; }

        public string ManifestPath { get; init; } = string.Empty;

        public int RunId { get; init; }

        public string? Error { get; init; }
    }

    /// <summary>
    /// One changed file: native full path for reading, forward-slash relative path for the
    /// manifest, and the object key under the source's prefix.
    /// </summary>
    private sealed class BackupFileCandidate
    {
        public string FullPath { get; init; } = string.Empty;

        public string RelativePath { get; init; } = string.Empty;

        public string RemoteKey { get; init; } = string.Empty;

        public long Size { get; init; }

        public long ModifiedTimeNs { get; init; }
    }
}
