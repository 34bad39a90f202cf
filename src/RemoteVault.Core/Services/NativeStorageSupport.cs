/*
 * Builds storage clients and parses the strings they depend on for S3-compatible and Azure Blob
 * back ends. Host values are first reduced to a bare host by NormalizeHost, and the result feeds
 * region inference and the service URL. Remote paths of the form "name:bucket/prefix" are split
 * into a bucket or container and a key prefix. FormatModified yields a fixed-width local
 * timestamp, which callers sort as ordinal strings.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Azure.Storage;
using Azure.Storage.Blobs;

namespace RemoteVault.Core.Services;

internal static class NativeStorageSupport
{
    public static string NormalizeHost(string value) =>
        (value ?? string.Empty)
            .Trim()
            .Replace("https://", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("http://", string.Empty, StringComparison.OrdinalIgnoreCase)
            .TrimEnd('/');

    /// <summary>
    /// For "s3.eu-west-1.amazonaws.com" the split gives four segments and returns "eu-west-1".
    /// "s3.amazonaws.com" has only three segments and yields the empty string, which callers treat
    /// as "no region".
    /// </summary>
    public static string InferAwsRegion(string endpoint)
    {
        var normalized = NormalizeHost(endpoint);
        if (normalized.StartsWith("s3.", StringComparison.OrdinalIgnoreCase) &&
            normalized.Contains(".amazonaws.com", StringComparison.OrdinalIgnoreCase))
        {
            var segments = normalized.Split('.');
            if (segments.Length >= 4)
            {
                return segments[1];
            }
        }

        return string.Empty;
    }

    public static string NormalizeAzureEndpoint(string accountName, string endpointSuffix)
    {
        var normalizedSuffix = NormalizeHost(endpointSuffix);
        if (string.IsNullOrWhiteSpace(normalizedSuffix))
        {
            normalizedSuffix = "blob.core.windows.net";
        }

        // A suffix that already starts with the account name is kept as is, so
        // "acct.blob.core.windows.net" is not doubled into "acct.acct.blob…".
        if (normalizedSuffix.StartsWith($"{accountName}.", StringComparison.OrdinalIgnoreCase))
        {
            return $"https://{normalizedSuffix}";
        }

        return $"https://{accountName}.{normalizedSuffix}";
    }

    /// <summary>
    /// Everything before the first colon is ignored. "r:bucket/a/b/" gives bucket "bucket" and
    /// prefix "a/b", "r:bucket" gives an empty prefix, and "r:" or a value with no colon returns
    /// false.
    /// </summary>
    public static bool TryParseRemotePath(string remotePath, out string bucketOrContainer, out string prefix)
    {
        bucketOrContainer = string.Empty;
        prefix = string.Empty;
        var normalized = (remotePath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized) || !normalized.Contains(':'))
        {
            return false;
        }

        var normalizedPath = normalized[(normalized.IndexOf(':') + 1)..].Trim().Trim('/');
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return false;
        }

        var separator = normalizedPath.IndexOf('/');
        if (separator < 0)
        {
            bucketOrContainer = normalizedPath;
            prefix = string.Empty;
            return true;
        }

        bucketOrContainer = normalizedPath[..separator];
        prefix = normalizedPath[(separator + 1)..].Trim('/');
        return !string.IsNullOrWhiteSpace(bucketOrContainer);
    }

    /// <summary>
    /// Path-style addressing puts the bucket in the URL path rather than the host. The signing
    /// region depends on the provider, and an unknown provider falls back to the inferred region or
    /// "us-east-1".
    /// </summary>
    public static AmazonS3Client CreateS3Client(StoredAppConfig config)
    {
        var normalizedProvider = (config.Provider ?? string.Empty).Trim().ToLowerInvariant();
        var endpoint = NormalizeHost(config.Endpoint);
        var inferredRegion = InferAwsRegion(endpoint);

        if (normalizedProvider is "remote" or "wasabi")
        {
            // An endpoint ending in ".s3gateway.example" has that suffix swapped for
            // ".wasabisys.com". Other endpoints pass through unchanged.
            endpoint = endpoint.EndsWith(".s3gateway.example", StringComparison.OrdinalIgnoreCase)
                ? endpoint[..^".s3gateway.example".Length] + ".wasabisys.com"
                : endpoint;
        }

        var clientConfig = new AmazonS3Config
        {
            ServiceURL = $"https://{endpoint}",
            ForcePathStyle = true
        };

        if (normalizedProvider == "aws")
        {
            clientConfig.AuthenticationRegion = string.IsNullOrWhiteSpace(inferredRegion) ? "us-east-1" : inferredRegion;
        }
        else if (normalizedProvider == "hetzner")
        {
            // The first host label becomes the region, so "abc1.example.com" signs as "abc1".
            clientConfig.AuthenticationRegion = endpoint.Split('.', 2)[0].ToLowerInvariant();
        }
        else if (normalizedProvider == "contabo")
        {
            clientConfig.AuthenticationRegion = "us-east-1";
        }
        else
        {
            clientConfig.AuthenticationRegion = string.IsNullOrWhiteSpace(inferredRegion) ? "us-east-1" : inferredRegion;
        }

        return new AmazonS3Client(
            new BasicAWSCredentials(config.AccessKey, config.SecretKey),
            clientConfig);
    }

    public static BlobContainerClient CreateAzureContainerClient(StoredAppConfig config, string containerName)
    {
        // The access key serves as the account name for both the endpoint host and the shared-key
        // credential.
        var endpoint = NormalizeAzureEndpoint(config.AccessKey, config.Endpoint);
        return new BlobServiceClient(
                new Uri(endpoint),
                new StorageSharedKeyCredential(config.AccessKey, config.SecretKey))
            .GetBlobContainerClient(containerName);
    }

    public static string FormatModified(DateTimeOffset? value) =>
        value.HasValue
            ? value.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
            : string.Empty;
}
