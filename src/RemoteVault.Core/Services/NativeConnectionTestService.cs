/*
 * Checks user-entered storage settings by making one small live request to the provider and
 * reports the outcome as a ConnectionTestResult rather than throwing. TestAsync trims the inputs
 * and lowercases the provider id. It rejects empty fields with messages worded for Azure or for
 * S3-style keys, then sends Azure to a blob container check and the listed S3-compatible providers
 * to a one-key bucket listing. Exceptions raised while the request is built or sent become a
 * generic failure, with the exception message as the detail.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteVault.Core.Services;

public sealed class NativeConnectionTestService : IConnectionTestService
{
    public async Task<ConnectionTestResult> TestAsync(string providerId, string bucketName, string endpointValue, string accessKey, string secretKey, CancellationToken cancellationToken = default)
    {
        // Null inputs become empty strings, so the checks below handle null and whitespace-only
        // values the same way.
        providerId = (providerId ?? string.Empty).Trim().ToLowerInvariant();
        bucketName = (bucketName ?? string.Empty).Trim();
        endpointValue = (endpointValue ?? string.Empty).Trim();
        accessKey = (accessKey ?? string.Empty).Trim();
        secretKey = (secretKey ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(bucketName))
        {
            return Fail("Bucket or container name is required.");
        }
        if (string.IsNullOrWhiteSpace(endpointValue))
        {
            return Fail("Endpoint is required.");
        }
        if (string.IsNullOrWhiteSpace(accessKey))
        {
            // For Azure the access key field carries the storage account name, hence the different
            // wording.
            return Fail(providerId == "azure" ? "Storage account is required." : "Access key is required.");
        }
        if (string.IsNullOrWhiteSpace(secretKey))
        {
            return Fail(providerId == "azure" ? "Secret key is required." : "Secret access key is required.");
        }

        try
        {
            // An unknown provider returns a failure from inside the try block without touching the
            // network.
            return providerId switch
            {
                "azure" => await TestAzureAsync(bucketName, endpointValue, accessKey, secretKey, cancellationToken),
                "remote" or "wasabi" or "aws" or "contabo" or "hetzner" => await TestS3Async(providerId, bucketName, endpointValue, accessKey, secretKey, cancellationToken),
                _ => Fail($"Unsupported provider '{providerId}'.")
            };
        }
        catch (Exception ex)
        {
            return new ConnectionTestResult
            {
                IsSuccess = false,
                Message = "Connection failed.",
                Detail = ex.Message
            };
        }
    }

    private static async Task<ConnectionTestResult> TestS3Async(string providerId, string bucketName, string endpointValue, string accessKey, string secretKey, CancellationToken cancellationToken)
    {
        // The S3 client is disposed when the test ends; each test builds its own from a temporary
        // config.
        using var client = NativeStorageSupport.CreateS3Client(new StoredAppConfig
        {
            Provider = providerId,
            Endpoint = endpointValue,
            AccessKey = accessKey,
            SecretKey = secretKey
        });
        // Asking for at most one key keeps the request small while still requiring the credentials
        // to reach and list the bucket; KeyCount is therefore 0 or 1.
        var response = await client.ListObjectsV2Async(new ListObjectsV2Request
        {
            BucketName = bucketName,
            MaxKeys = 1
        }, cancellationToken);

        return new ConnectionTestResult
        {
            IsSuccess = true,
            Message = "Connection OK: RemoteVault:" + bucketName,
            Detail = "Connection test successful. Bucket reachable, key count sampled: " + response.KeyCount + "."
        };
    }

    private static async Task<ConnectionTestResult> TestAzureAsync(string containerName, string endpointValue, string accountName, string secretKey, CancellationToken cancellationToken)
    {
        var containerClient = NativeStorageSupport.CreateAzureContainerClient(new StoredAppConfig
        {
            Provider = "azure",
            Endpoint = endpointValue,
            AccessKey = accountName,
            SecretKey = secretKey
        }, containerName);

        // A container that does not exist, or cannot be seen with these credentials, is reported
        // without trying to list it.
        if (!(await containerClient.ExistsAsync(cancellationToken)).Value)
        {
            return new ConnectionTestResult
            {
                IsSuccess = false,
                Message = "Connection failed.",
                Detail = "Container '" + containerName + "' was not found or is not accessible."
            };
        }

        // Requests the first page with a size hint of 1 and stops after it, which proves list
        // access; a failure here goes to the catch in TestAsync.
        await foreach (var _ in containerClient.GetBlobsAsync(BlobTraits.None, BlobStates.None, null, cancellationToken).AsPages(pageSizeHint: 1))
        {
            break;
        }

        return new ConnectionTestResult
        {
            IsSuccess = true,
            Message = "Connection OK: RemoteVault:" + containerName,
            Detail = "Connection test successful. Container is reachable."
        };
    }

    /// <summary>
    /// Sets Detail to the same text as Message, so the validation failures show one message in both
    /// fields.
    /// </summary>
    private static ConnectionTestResult Fail(string message)
    {
        return new ConnectionTestResult
        {
            IsSuccess = false,
            Message = message,
            Detail = message
        };
    }
}
