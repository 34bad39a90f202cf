/*
 * Calls the connection test service for S3 and Azure, first with working credentials and then with
 * a blank bucket name and a wrong Azure key. It checks the success flag and the exact message of
 * each outcome. On S3 success the message is "Connection OK: " followed by the remote name and the
 * bucket.
 */
using RemoteVault.Core.Services;
using Xunit;
using static RemoteVault.Core.Tests.StorageFixture;

namespace RemoteVault.Core.Tests;

public sealed class ConnectionTests
{
    private readonly NativeConnectionTestService _service = new();

    [Fact]
    public async Task Connection_test_reaches_the_s3_bucket_and_the_azure_container()
    {
        var bucket = await CreateVersionedBucketAsync();
        var s3 = await _service.TestAsync("aws", bucket, S3Endpoint, "test-access", "test-secret");
        Assert.True(s3.IsSuccess, s3.Detail);
        Assert.Equal("Connection OK: RemoteVault:" + bucket, s3.Message);

        var container = await CreateContainerAsync();
        var azure = await _service.TestAsync("azure", container, AzureEndpoint, AzureAccount, AzureKey);
        Assert.True(azure.IsSuccess, azure.Detail);
    }

    [Fact]
    public async Task Connection_test_reports_a_missing_bucket_name_and_a_wrong_secret_key()
    {
        // A bucket name of only whitespace is treated as missing and gets its own message.
        var empty = await _service.TestAsync("aws", " ", S3Endpoint, "test-access", "test-secret");
        Assert.False(empty.IsSuccess);
        Assert.Equal("Bucket or container name is required.", empty.Message);

        var container = await CreateContainerAsync();
        var wrongKey = await _service.TestAsync("azure", container, AzureEndpoint, AzureAccount, Convert.ToBase64String(new byte[64]));
        Assert.False(wrongKey.IsSuccess);
        // A rejected key yields the generic "Connection failed." message. The failure tests read
        // Message; Detail is only used as assertion text when success is expected.
        Assert.Equal("Connection failed.", wrongKey.Message);
    }
}
