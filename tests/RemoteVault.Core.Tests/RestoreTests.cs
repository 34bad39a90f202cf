/*
 * Restores from an S3 backup of a docs folder. It covers browsing remote folders, restoring
 * selected files and folders, listing and restoring an earlier version of a file, and restoring
 * everything as of a cutoff time. It also covers a file deleted in the bucket and a blank remote
 * name in settings. Each test first backs up the same three-file tree through BackedUpDocsAsync.
 * Restore requests differ by Command ("restore_selected", "restore_version",
 * "restore_by_timestamp"), and each command takes its own set of request fields.
 */
using RemoteVault.Core.Services;
using Xunit;
using static RemoteVault.Core.Tests.StorageFixture;

namespace RemoteVault.Core.Tests;

public sealed class RestoreTests
{
    public RestoreTests() => TestEnvironment.ResetAppData();

    /// <summary>
    /// Creates a versioned bucket and three files at depths 0, 1 and 2 under docs, then runs a
    /// backup that must succeed. Returns the saved config and the local source folder.
    /// </summary>
    private static async Task<(StoredAppConfig Config, string Docs)> BackedUpDocsAsync()
    {
        var bucket = await CreateVersionedBucketAsync();
        var docs = MakeSource("docs", ("a.txt", "alpha"), ("sub/b.txt", "bravo"), ("sub/deeper/c.txt", "charlie"));
        var config = await SaveAsync(S3Settings(bucket, Folder(docs, "docs")));
        Assert.True((await BackupAsync()).IsSuccess);
        return (config, docs);
    }

    [Fact]
    public async Task Browse_lists_folders_first_then_files_with_their_size()
    {
        var (config, _) = await BackedUpDocsAsync();
        var browser = new NativeRemoteBrowserService();

        var top = await browser.ListAsync(config, $"RemoteVault:{config.BucketName}/docs");
        // Folders are listed before files. A folder has no size, and a.txt reports its 5 bytes
        // ("alpha").
        Assert.Equal([("sub", true, (long?)null), ("a.txt", false, 5L)], top.Select(e => (e.Name, e.IsDirectory, e.SizeBytes)));

        var below = await browser.ListAsync(config, $"RemoteVault:{config.BucketName}/docs/sub");
        // "deeper" is listed under docs/sub although it holds only a file, so folders are inferred
        // from longer keys.
        Assert.Equal(["deeper", "b.txt"], below.Select(e => e.Name));
    }

    [Fact]
    public async Task Restore_selected_brings_back_a_file_and_a_whole_folder()
    {
        var (config, docs) = await BackedUpDocsAsync();
        var destination = TestEnvironment.NewFolder("restore");
        var root = $"RemoteVault:{config.BucketName}/docs";

        // One file task and one directory task. The directory restore is recursive, bringing back
        // sub/deeper/c.txt, and SuccessCount counts tasks, giving 2.
        var result = await RestoreService().RunAsync(new RestoreOperationRequest
        {
            Command = "restore_selected",
            ConfigPath = TestEnvironment.ConfigStore().ConfigPath,
            DestinationRoot = destination,
            Tasks =
            [
                new RestoreTaskRequest { RemoteItemPath = root + "/a.txt", LocalTarget = Path.Combine(destination, "a.txt") },
                new RestoreTaskRequest { RemoteItemPath = root + "/sub", LocalTarget = Path.Combine(destination, "sub"), IsDirectory = true }
            ]
        });

        Assert.True(result.IsSuccess, result.Message);
        Assert.Equal(2, result.SuccessCount);
        foreach (var file in new[] { "a.txt", "sub/b.txt", "sub/deeper/c.txt" })
        {
            Assert.Equal(File.ReadAllText(Path.Combine(docs, file)), File.ReadAllText(Path.Combine(destination, file)));
        }

        Assert.Equal("restore", (await TestEnvironment.OperationHistoryStore().LoadAsync()).Entries[0].Category);
    }

    [Fact]
    public async Task Earlier_version_is_listed_and_restored_and_a_date_restores_the_content_of_that_time()
    {
        var (config, docs) = await BackedUpDocsAsync();
        // As a user picks a date in the picker: a moment between the two backups.
        await Task.Delay(1100);
        // The cutoff falls between the two backups: more than a second after the first and more
        // than a second before the files change.
        var cutoff = DateTime.Now;
        await Task.Delay(1100);
        StorageFixture.Write(docs, "a.txt", "alpha, second version");
        StorageFixture.Write(docs, "sub/b.txt", "bravo, second version");
        Assert.True((await BackupAsync()).IsSuccess);
        var root = $"RemoteVault:{config.BucketName}/docs";
        var configPath = TestEnvironment.ConfigStore().ConfigPath;

        // The versions of docs/a.txt come newest first. Index 0 is the current one, named
        // "Current", and index 1 is the first backup.
        var versions = await new NativeVersionCatalogService().ListVersionsAsync(config, root, "a.txt");
        Assert.Equal(2, versions.Count);
        Assert.Equal("Current", versions[0].VersionName);
        var earlier = versions[1];
        Assert.False(earlier.IsCurrent);

        var versionDestination = TestEnvironment.NewFolder("version");
        var restored = await RestoreService().RunAsync(new RestoreOperationRequest
        {
            Command = "restore_version",
            ConfigPath = configPath,
            ParentRemotePath = root,
            FileName = "a.txt",
            DestinationRoot = versionDestination,
            RootRemote = root,
            VersionName = earlier.Name,
            VersionId = earlier.VersionId,
            DateTime = earlier.DateTime,
            IsCurrent = earlier.IsCurrent
        });
        Assert.True(restored.IsSuccess, restored.Message);
        // The restored copy is named from the base name, "-v", the version's DateTime with colons
        // removed and spaces turned to hyphens, and the original extension.
        var expectedName = "a-v" + earlier.DateTime.Replace(":", string.Empty).Replace(" ", "-") + ".txt";
        Assert.Equal(Path.Combine(versionDestination, expectedName), restored.DestinationPath);
        Assert.Equal("alpha", File.ReadAllText(restored.DestinationPath!));

        var byDate = TestEnvironment.NewFolder("bydate");
        // As of the cutoff, a.txt as a single item and the sub folder as a whole both return their
        // first-backup content. c.txt never changed.
        var asOf = await RestoreByTimestampAsync(configPath, byDate, cutoff, [root + "/sub"],
            [new RestoreTimestampFileItem { ParentRemote = root, FileName = "a.txt", RelativePath = "a.txt" }]);
        Assert.True(asOf.IsSuccess, asOf.Message);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(byDate, "a.txt")));
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(byDate, "sub", "b.txt")));
        Assert.Equal("charlie", File.ReadAllText(Path.Combine(byDate, "sub", "deeper", "c.txt")));

        // One hour before the cutoff no version of a.txt exists yet, so that item fails and the
        // run reports one failure.
        var tooEarly = await RestoreByTimestampAsync(configPath, TestEnvironment.NewFolder("tooearly"), cutoff.AddHours(-1), [],
            [new RestoreTimestampFileItem { ParentRemote = root, FileName = "a.txt", RelativePath = "a.txt" }]);
        Assert.False(tooEarly.IsSuccess);
        Assert.Equal(1, tooEarly.FailedCount);
    }

    [Fact]
    public async Task A_file_deleted_in_the_bucket_lists_no_delete_marker_and_a_later_date_leaves_it_out()
    {
        var (config, _) = await BackedUpDocsAsync();
        await Task.Delay(1100);
        using (var client = S3Client())
        {
            // On a versioned bucket, a delete without a version id adds a delete marker and keeps
            // the earlier version.
            await client.DeleteObjectAsync(config.BucketName, "docs/sub/b.txt");
        }

        await Task.Delay(1100);
        var cutoff = DateTime.Now;
        var root = $"RemoteVault:{config.BucketName}/docs";

        var versions = await new NativeVersionCatalogService().ListVersionsAsync(config, root + "/sub", "b.txt");
        // Only the real earlier version is listed, not the delete marker, and it is not current
        // because the object is deleted.
        Assert.False(Assert.Single(versions).IsCurrent);

        var byDate = TestEnvironment.NewFolder("bydate");
        var asOf = await RestoreByTimestampAsync(TestEnvironment.ConfigStore().ConfigPath, byDate, cutoff, [root + "/sub"], []);
        Assert.True(asOf.IsSuccess, asOf.Message);
        Assert.Equal("charlie", File.ReadAllText(Path.Combine(byDate, "sub", "deeper", "c.txt")));
        // At a time after the delete, b.txt is left out while c.txt in the same folder is
        // restored.
        Assert.False(File.Exists(Path.Combine(byDate, "sub", "b.txt")));
    }

    [Fact]
    public async Task A_blank_remote_name_in_the_settings_restores_folders_to_the_same_places()
    {
        var (config, _) = await BackedUpDocsAsync();
        var configPath = TestEnvironment.ConfigStore().ConfigPath;
        // Blanks RemoteName by text replacement in the saved JSON. The remote paths still start
        // with "RemoteVault:", and both restore kinds must still resolve them.
        File.WriteAllText(configPath, File.ReadAllText(configPath).Replace("\"RemoteName\": \"RemoteVault\"", "\"RemoteName\": \"\""));
        var root = $"RemoteVault:{config.BucketName}/docs";

        var selected = TestEnvironment.NewFolder("restore");
        var result = await RestoreService().RunAsync(new RestoreOperationRequest
        {
            Command = "restore_selected",
            ConfigPath = configPath,
            DestinationRoot = selected,
            Tasks = [new RestoreTaskRequest { RemoteItemPath = root + "/sub", LocalTarget = Path.Combine(selected, "sub"), IsDirectory = true }]
        });
        Assert.True(result.IsSuccess, result.Message);
        Assert.Equal("charlie", File.ReadAllText(Path.Combine(selected, "sub", "deeper", "c.txt")));

        var byDate = TestEnvironment.NewFolder("bydate");
        // A cutoff one minute ahead takes the newest version of every file.
        var asOf = await RestoreByTimestampAsync(configPath, byDate, DateTime.Now.AddMinutes(1), [root + "/sub"], []);
        Assert.True(asOf.IsSuccess, asOf.Message);
        Assert.Equal("charlie", File.ReadAllText(Path.Combine(byDate, "sub", "deeper", "c.txt")));
    }

    // As RestorePage builds it from the browser selection and the picked date.
    private static Task<RestoreOperationResult> RestoreByTimestampAsync(
        string configPath, string destination, DateTime cutoff, IReadOnlyList<string> folders, IReadOnlyList<RestoreTimestampFileItem> files) =>
        RestoreService().RunAsync(new RestoreOperationRequest
        {
            Command = "restore_by_timestamp",
            ConfigPath = configPath,
            DestinationRoot = destination,
            CutoffTimestamp = cutoff.ToString("yyyy-MM-ddTHH:mm:ss"),
            FolderRemotes = folders,
            FileItems = files,
            BaseEntry = new RestoreBaseEntry { Display = "docs", SubFolder = "docs" }
        });
}
