/*
 * Checks version cleanup on a versioned S3 bucket. Seven versions of one object are written, then
 * preview and run are both asked to keep the newest five. Preview only counts and leaves all seven
 * versions in place. The run deletes the two oldest and logs a maintenance entry in operation
 * history.
 */
using Amazon.S3.Model;
using RemoteVault.Core.Services;
using Xunit;
using static RemoteVault.Core.Tests.StorageFixture;

namespace RemoteVault.Core.Tests;

public sealed class CleanupTests
{
    public CleanupTests() => TestEnvironment.ResetAppData();

    [Fact]
    public async Task Preview_counts_versions_past_the_keep_and_the_run_deletes_only_those()
    {
        var bucket = await CreateVersionedBucketAsync();
        await SaveAsync(S3Settings(bucket, Folder(MakeSource("docs"), "docs")));
        using var client = S3Client();
        // Each version's body is "version N". The two oldest, "version 1" and "version 2", are 9
        // bytes each, which gives the 18 bytes the preview reports.
        for (var i = 1; i <= 7; i++)
        {
            await client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "docs/a.txt", ContentBody = "version " + i });
            if (i < 7)
            {
                await Task.Delay(1050); // the server keeps whole seconds
            }
        }

        var configPath = TestEnvironment.ConfigStore().ConfigPath;
        var service = new NativeVersionCleanupService(TestEnvironment.OperationHistoryStore());

        var preview = await service.PreviewAsync(configPath, 5);
        Assert.True(preview.IsPreview);
        // Keeping 5 of the 7 versions of the one file docs/a.txt gives 1 file examined, 2 versions
        // to delete and 2 × 9 = 18 bytes freed.
        Assert.Equal((1, 2, 18L), (preview.FilesExamined, preview.VersionsDeleted, preview.BytesFreed));
        Assert.Equal(7, (await ListVersionBodiesAsync(bucket)).Count);

        // Asking to keep 2 still yields 2 deletions and a message about keeping the newest 5, so a
        // keep count below 5 is raised to 5.
        var raised = await service.PreviewAsync(configPath, 2);
        Assert.Equal(2, raised.VersionsDeleted);
        Assert.Contains("keeping the newest 5", raised.Message);

        var run = await service.RunAsync(configPath, 5);
        Assert.True(run.IsSuccess, run.Message);
        Assert.Equal(2, run.VersionsDeleted);
        // The bodies are sorted before comparing, so the order in which ListVersions returns them
        // does not matter.
        Assert.Equal(["version 3", "version 4", "version 5", "version 6", "version 7"], (await ListVersionBodiesAsync(bucket)).Order());
        Assert.Equal("maintenance", (await TestEnvironment.OperationHistoryStore().LoadAsync()).Entries[0].Category);
    }

    /// <summary>
    /// Downloads the body of every version of docs/a.txt by its version id, in the order
    /// ListVersions returns them.
    /// </summary>
    private static async Task<List<string>> ListVersionBodiesAsync(string bucket)
    {
        using var client = S3Client();
        var versions = await client.ListVersionsAsync(new ListVersionsRequest { BucketName = bucket, Prefix = "docs/a.txt" });
        var bodies = new List<string>();
        foreach (var version in versions.Versions)
        {
            using var response = await client.GetObjectAsync(new GetObjectRequest { BucketName = bucket, Key = version.Key, VersionId = version.VersionId });
            bodies.Add(await new StreamReader(response.ResponseStream).ReadToEndAsync());
        }

        return bodies;
    }
}
