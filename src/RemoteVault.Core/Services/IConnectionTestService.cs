/*
 * Contract that tests one set of provider, bucket, endpoint and key pair asynchronously, returning
 * a ConnectionTestResult.
 */
namespace RemoteVault.Core.Services;

public interface IConnectionTestService
{
    Task<ConnectionTestResult> TestAsync(
        string providerId,
        string bucketName,
        string endpointValue,
        string accessKey,
        string secretKey,
        CancellationToken cancellationToken = default);
}
