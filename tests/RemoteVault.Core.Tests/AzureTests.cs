/*
 * Runs one Azure round trip against a new test container. It backs up a single source folder,
 * checks that the uploaded blob carries rv_md5 metadata, and lists the remote folder through the
 * browser service. It then restores one file and one subfolder and compares their contents. The
 * constructor calls ResetAppData, so saved config, state and history from earlier tests do not
 * carry over.
 */
using RemoteVault.Core.Services;
using Xunit;
using static RemoteVault.Core.Tests.StorageFixture;

namespace RemoteVault.Core.Tests;

public sealed class AzureTests
{
    public AzureTests() => TestEnvironment.ResetAppData();

    [Fact]
    public async Task Azure_backup_browse_and_restore_round_trip()
    {
        var container = await CreateContainerAsync();
        var docs = MakeSource("docs", ("a.txt", "alpha"), ("sub/b.txt", "bravo"), ("sub/app.log", "log"));
        var config = await SaveAsync(AzureSettings(container, Folder(docs, "docs")));

        var backup = await BackupAsync();
        Assert.True(backup.IsSuccess, backup.Message);
        var blob = await AzureContainer(container).GetBlobClient("docs/a.txt").GetPropertiesAsync();
        Assert.True(blob.Value.Metadata.ContainsKey("rv_md5"));

        // The remote path has the form "RemoteVault:{container}/{subfolder}". It is the root the
        // browser lists, and the restore tasks append item names to it.
        var root = $"RemoteVault:{container}/docs";
        var listing = await new NativeRemoteBrowserService().ListAsync(config, root);
        Assert.Equal([("sub", true), ("a.txt", false)], listing.Select(e => (e.Name, e.IsDirectory)));

        var destination = TestEnvironment.NewFolder("azure-restore");
        var restore = await RestoreService().RunAsync(new RestoreOperationRequest
        {
            Command = "restore_selected",
            ConfigPath = TestEnvironment.ConfigStore().ConfigPath,
            Tasks =
            [
                new RestoreTaskRequest { RemoteItemPath = root + "/a.txt", LocalTarget = Path.Combine(destination, "a.txt") },
                new RestoreTaskRequest { RemoteItemPath = root + "/sub", LocalTarget = Path.Combine(destination, "sub"), IsDirectory = true }
            ]
        });

        Assert.True(restore.IsSuccess, restore.Message);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(destination, "a.txt")));
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(destination, "sub", "b.txt")));
        // app.log was never uploaded because the backup leaves out .log files. Restoring the whole
        // sub folder therefore yields only b.txt.
        Assert.False(File.Exists(Path.Combine(destination, "sub", "app.log")));
    }
}
