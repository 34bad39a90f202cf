/*
 * Lists the immediate children of one remote folder, in either an S3 bucket or an Azure blob
 * container, as a flat list of folder and file entries. ListAsync picks the backend from the
 * configured provider. Both backends split the remote path into a bucket or container and a key
 * prefix, then list with a "/" delimiter so that deeper keys collapse into folder prefixes. They
 * strip the prefix so every name is relative, and they return folders first, each group sorted by
 * name ignoring case. A remote path that fails to parse yields an empty list.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace RemoteVault.Core.Services;

public sealed class NativeRemoteBrowserService : IRemoteBrowserService
{
    public async Task<IReadOnlyList<RemoteBrowserEntry>> ListAsync(StoredAppConfig config, string remotePath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        // The provider is trimmed and lowercased, so " Azure " routes to Azure. Any other value,
        // including null or empty, falls through to S3.
        return (config.Provider ?? string.Empty).Trim().ToLowerInvariant() == "azure"
            ? await ListAzureAsync(config, remotePath, cancellationToken)
            : await ListS3Async(config, remotePath, cancellationToken);
    }

    private static async Task<IReadOnlyList<RemoteBrowserEntry>> ListS3Async(StoredAppConfig config, string remotePath, CancellationToken cancellationToken)
    {
        if (!NativeStorageSupport.TryParseRemotePath(remotePath, out var bucket, out var prefix))
        {
            return Array.Empty<RemoteBrowserEntry>();
        }

        // Normalizes the prefix to end in exactly one slash: "/docs/reports" and "docs/reports/"
        // both become "docs/reports/". An empty or blank prefix lists the bucket root.
        var listPrefix = string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix.Trim('/') + "/";
        using var client = NativeStorageSupport.CreateS3Client(config);
        // A single request is made, so at most 1000 keys and common prefixes come back for this
        // level.
        var response = await client.ListObjectsV2Async(new ListObjectsV2Request
        {
            BucketName = bucket,
            Prefix = listPrefix,
            Delimiter = "/",
            MaxKeys = 1000
        }, cancellationToken);

        var items = new List<RemoteBrowserEntry>();
        foreach (var commonPrefix in response.CommonPrefixes)
        {
            // Common prefixes are full keys such as "docs/reports/q1/". Cutting off listPrefix and
            // the trailing slash leaves "q1".
            var name = commonPrefix[listPrefix.Length..].Trim('/');
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            items.Add(new RemoteBrowserEntry
            {
                Name = name,
                RelativePath = name,
                IsDirectory = true,
                ModifiedDisplay = string.Empty
            });
        }

        foreach (var obj in response.S3Objects)
        {
            // Skips an object whose key equals the folder prefix itself, since it would otherwise
            // show as a nameless file.
            if (string.Equals(obj.Key, listPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var relative = obj.Key.StartsWith(listPrefix, StringComparison.Ordinal)
                ? obj.Key[listPrefix.Length..]
                : obj.Key;
            // Any key with a further slash after the prefix lies deeper than this level, so it is
            // not listed as a file.
            if (string.IsNullOrWhiteSpace(relative) || relative.Contains('/'))
            {
                continue;
            }

            items.Add(new RemoteBrowserEntry
            {
                Name = relative,
                RelativePath = relative,
                IsDirectory = false,
                SizeBytes = obj.Size,
                ModifiedDisplay = NativeStorageSupport.FormatModified(obj.LastModified)
            });
        }

        // Sorting descending on the boolean puts true, meaning folders, ahead of files.
        return items.OrderByDescending(item => item.IsDirectory).ThenBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static async Task<IReadOnlyList<RemoteBrowserEntry>> ListAzureAsync(StoredAppConfig config, string remotePath, CancellationToken cancellationToken)
    {
        if (!NativeStorageSupport.TryParseRemotePath(remotePath, out var container, out var prefix))
        {
            return Array.Empty<RemoteBrowserEntry>();
        }

        var listPrefix = string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix.Trim('/') + "/";
        var client = NativeStorageSupport.CreateAzureContainerClient(config, container);
        var items = new List<RemoteBrowserEntry>();

        // Async enumeration walks every result page, unlike the single S3 request above.
        await foreach (var item in client.GetBlobsByHierarchyAsync(delimiter: "/", prefix: listPrefix, cancellationToken: cancellationToken))
        {
            // Prefix items are virtual folders and are trimmed to a relative name the same way as
            // the S3 common prefixes.
            if (item.IsPrefix)
            {
                var name = item.Prefix[listPrefix.Length..].Trim('/');
                if (!string.IsNullOrWhiteSpace(name))
                {
                    items.Add(new RemoteBrowserEntry
                    {
                        Name = name,
                        RelativePath = name,
                        IsDirectory = true,
                        ModifiedDisplay = string.Empty
                    });
                }

                continue;
            }

            var blob = item.Blob;
            var relative = blob.Name.StartsWith(listPrefix, StringComparison.Ordinal)
                ? blob.Name[listPrefix.Length..]
                : blob.Name;
            if (string.IsNullOrWhiteSpace(relative) || relative.Contains('/'))
            {
                continue;
            }

            items.Add(new RemoteBrowserEntry
            {
                Name = relative,
                RelativePath = relative,
                IsDirectory = false,
                SizeBytes = blob.Properties.ContentLength,
                ModifiedDisplay = NativeStorageSupport.FormatModified(blob.Properties.LastModified)
            });
        }

        return items.OrderByDescending(item => item.IsDirectory).ThenBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
