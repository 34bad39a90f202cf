/*
 * Lists the stored versions of one remote file so a caller can offer them for restore. Provider
 * text picks the Azure path or the S3 path. Both paths parse the parent path into a container or
 * bucket and a prefix, then list by key prefix and keep only exact name matches. They map each
 * match into a RestoreVersionItem and return the items newest first.
 */
using Amazon.S3.Model;
using Azure.Storage.Blobs.Models;

namespace RemoteVault.Core.Services;

public sealed class NativeVersionCatalogService : IVersionCatalogService
{
    public async Task<IReadOnlyList<RestoreVersionItem>> ListVersionsAsync(
        StoredAppConfig config,
        string parentRemotePath,
        string fileName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Any provider other than "azure", null included, goes to the S3 path.
        return (config.Provider ?? string.Empty).Trim().ToLowerInvariant() == "azure"
            ? await ListAzureVersionsAsync(config, parentRemotePath, fileName, cancellationToken)
            : await ListS3VersionsAsync(config, parentRemotePath, fileName, cancellationToken);
    }

    private static async Task<IReadOnlyList<RestoreVersionItem>> ListS3VersionsAsync(
        StoredAppConfig config,
        string parentRemotePath,
        string fileName,
        CancellationToken cancellationToken)
    {
        // An unparsable parent path yields an empty list rather than an error.
        if (!NativeStorageSupport.TryParseRemotePath(parentRemotePath, out var bucketName, out var prefix))
        {
            return Array.Empty<RestoreVersionItem>();
        }

        var objectKey = string.IsNullOrWhiteSpace(prefix)
            ? fileName
            : $"{prefix}/{fileName}";

        var items = new List<RestoreVersionItem>();
        using var client = NativeStorageSupport.CreateS3Client(config);

        string? keyMarker = null;
        string? versionIdMarker = null;
        // This counter increments only for non-current versions, so two old versions from the same
        // second still get distinct synthetic names.
        var syntheticIndex = 0;
        ListVersionsResponse response;

        do
        {
            // Listing by prefix also returns longer keys such as "a.txt.bak" for "a.txt", hence
            // the exact-key filter below. Delete markers are dropped.
            response = await client.ListVersionsAsync(new ListVersionsRequest
            {
                BucketName = bucketName,
                Prefix = objectKey,
                KeyMarker = keyMarker,
                VersionIdMarker = versionIdMarker,
                MaxKeys = 100
            }, cancellationToken);

            foreach (var item in response.Versions.Where(item => string.Equals(item.Key, objectKey, StringComparison.Ordinal) && !item.IsDeleteMarker))
            {
                var dateTime = NativeStorageSupport.FormatModified(item.LastModified);
                var isCurrent = item.IsLatest;
                // Each current version keeps the real file name. Every other version gets a
                // generated name built from the file name, a UTC timestamp and the counter.
                var name = isCurrent
                    ? fileName
                    : BuildSyntheticVersionName(fileName, item.LastModified.ToUniversalTime(), syntheticIndex++);

                items.Add(new RestoreVersionItem
                {
                    Name = name,
                    VersionName = isCurrent ? "Current" : $"v{dateTime}",
                    DateTime = dateTime,
                    SizeKb = (int?)Math.Round(item.Size / 1024d, MidpointRounding.AwayFromZero),
                    IsCurrent = isCurrent,
                    VersionId = item.VersionId,
                    Kind = "s3"
                });
            }

            // The next-key and next-version markers together resume the listing after the last
            // returned version. The loop continues until the response is no longer truncated.
            keyMarker = response.NextKeyMarker;
            versionIdMarker = response.NextVersionIdMarker;
        }
        while (response.IsTruncated);

        // The timestamp text is fixed-width, so an ordinal descending sort puts the newest first.
        // Entries with an empty timestamp end up last.
        return items
            .OrderByDescending(item => item.DateTime, StringComparer.Ordinal)
            .ToList();
    }

    private static async Task<IReadOnlyList<RestoreVersionItem>> ListAzureVersionsAsync(
        StoredAppConfig config,
        string parentRemotePath,
        string fileName,
        CancellationToken cancellationToken)
    {
        if (!NativeStorageSupport.TryParseRemotePath(parentRemotePath, out var containerName, out var prefix))
        {
            return Array.Empty<RestoreVersionItem>();
        }

        var blobPath = string.IsNullOrWhiteSpace(prefix)
            ? fileName
            : $"{prefix}/{fileName}";

        var versions = new List<RestoreVersionItem>();
        var containerClient = NativeStorageSupport.CreateAzureContainerClient(config, containerName);
        // The Version state makes the listing include earlier versions as well as the base blob.
        await foreach (var item in containerClient.GetBlobsAsync(
                           BlobTraits.None,
                           BlobStates.Version,
                           prefix: blobPath,
                           cancellationToken: cancellationToken))
        {
            if (!string.Equals(item.Name, blobPath, StringComparison.Ordinal))
            {
                continue;
            }

            // A blob without a version ID is treated as current, as is one flagged as the latest
            // version.
            var isCurrent = item.IsLatestVersion == true || string.IsNullOrWhiteSpace(item.VersionId);
            var dateTime = NativeStorageSupport.FormatModified(item.Properties.LastModified);
            versions.Add(new RestoreVersionItem
            {
                Name = isCurrent ? fileName : item.VersionId ?? fileName,
                VersionName = isCurrent ? "Current" : $"Version {dateTime}",
                DateTime = dateTime,
                SizeKb = item.Properties.ContentLength.HasValue
                    ? (int?)Math.Round(item.Properties.ContentLength.Value / 1024d, MidpointRounding.AwayFromZero)
                    : null,
                IsCurrent = isCurrent,
                VersionId = item.VersionId,
                Kind = "azure"
            });
        }

        return versions
            .OrderByDescending(item => item.DateTime, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// For "report.pdf" and index 3 this gives "report-v&lt;yyyy-MM-dd-HHmmss&gt;-003.pdf". A name
    /// without an extension uses the whole name as the stem and gains no suffix after the index.
    /// </summary>
    private static string BuildSyntheticVersionName(string fileName, DateTime utcDateTime, int index)
    {
        var extension = System.IO.Path.GetExtension(fileName);
        var stem = fileName[..^extension.Length];
        return $"{stem}-v{utcDateTime:yyyy-MM-dd-HHmmss}-{index:000}{extension}";
    }
}
