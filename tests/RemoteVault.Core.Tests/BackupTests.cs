/*
 * Exercises the S3 file backup against a versioned bucket. The first test checks which files are
 * uploaded under each folder's remote subfolder and which are skipped, the progress events, and
 * what lands in backup state and operation history. The second test checks change detection across
 * runs by counting object versions. The third runs only one selected folder, then shows how a
 * single missing source folder turns a full run into a partial failure with exit code 1.
 */
using System.Security.Cryptography;
using System.Text;
using RemoteVault.Core.Services;
using Xunit;
using static RemoteVault.Core.Tests.StorageFixture;

namespace RemoteVault.Core.Tests;

public sealed class BackupTests
{
    public BackupTests() => TestEnvironment.ResetAppData();

    [Fact]
    public async Task Backup_of_all_folders_uploads_each_file_under_its_subfolder_and_skips_excluded_ones()
    {
        var bucket = await CreateVersionedBucketAsync();
        // Of these seven files only a.txt and sub/b.txt are expected in the bucket. The expected
        // key list shows that .log, .tmp, node_modules and cache entries are left out, cache even
        // when nested under sub.
        var docs = MakeSource("docs",
            ("a.txt", "alpha"), ("sub/b.txt", "bravo"), ("sub/app.log", "log"), ("notes.tmp", "tmp"),
            ("node_modules/x.js", "js"), ("cache/a.bin", "bin"), ("sub/cache/deep.bin", "bin"));
        var photos = MakeSource("photos", ("p.jpg", "picture"));
        await SaveAsync(S3Settings(bucket, Folder(docs, "docs"), Folder(photos, "media/photos")));
        var events = new List<BackupProgressEvent>();

        var result = await BackupAsync(events);

        Assert.True(result.IsSuccess, result.Message);
        Assert.Equal(0, result.ExitCode);
        // The second folder's remote subfolder "media/photos" contains a slash, and its file lands
        // at media/photos/p.jpg, so the subfolder is used as the key prefix as written.
        Assert.Equal(["docs/a.txt", "docs/sub/b.txt", "media/photos/p.jpg"], await ListKeysAsync(bucket));
        using (var client = S3Client())
        {
            var metadata = await client.GetObjectMetadataAsync(bucket, "docs/a.txt");
            // rv-md5 holds the hex MD5 of the file's UTF-8 bytes. The comparison ignores case, so
            // either hex casing passes.
            Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("alpha"))), metadata.Metadata["rv-md5"], ignoreCase: true);
        }

        // Two folders give one start_entry/end_entry pair each, followed by a single finished
        // event. All other event names are filtered out before comparing.
        Assert.Equal(["start_entry", "end_entry", "start_entry", "end_entry", "finished"],
            events.Where(e => e.EventName is "start_entry" or "end_entry" or "finished").Select(e => e.EventName));
        var firstEnd = events.First(e => e.EventName == "end_entry").Payload;
        Assert.Equal(docs, firstEnd.LocalPath);
        // ChangedFiles holds paths relative to the source folder, with forward slashes. They are
        // sorted ordinally so the assertion does not depend on upload order.
        Assert.Equal(["a.txt", "sub/b.txt"], firstEnd.ChangedFiles!.OrderBy(f => f, StringComparer.Ordinal));
        Assert.True(events.Last().Ok);

        var state = await TestEnvironment.BackupStateStore().LoadAsync();
        // There is one history row per configured folder, in order: docs changed 2 files and
        // photos changed 1.
        Assert.Equal([2, 1], state.History.Select(h => h.Changed));
        Assert.True(state.Status!.Success);
        var activity = Assert.Single((await TestEnvironment.OperationHistoryStore().LoadAsync()).Entries);
        Assert.Equal(("backup", "success"), (activity.Category, activity.Status));
    }

    [Fact]
    public async Task Second_run_uploads_nothing_and_a_changed_file_is_uploaded_again()
    {
        var bucket = await CreateVersionedBucketAsync();
        var docs = MakeSource("docs", ("a.txt", "alpha"), ("b.txt", "bravo"));
        await SaveAsync(S3Settings(bucket, Folder(docs, "docs")));
        // This first run uploads both files; the run after it is the one being checked.
        await BackupAsync();

        await BackupAsync();
        var unchanged = (await TestEnvironment.BackupStateStore().LoadAsync()).History[^1];
        // A run that finds nothing new still records a history row: Changed 0, Result "OK",
        // Message "No changes".
        Assert.Equal((0, "OK", "No changes"), (unchanged.Changed, unchanged.Result, unchanged.Message));

        File.WriteAllText(Path.Combine(docs, "a.txt"), "alpha, changed");
        var events = new List<BackupProgressEvent>();
        await BackupAsync(events);

        Assert.Equal(["a.txt"], events.Single(e => e.EventName == "end_entry").Payload.ChangedFiles);
        using var client = S3Client();
        var versions = await client.ListVersionsAsync(new Amazon.S3.Model.ListVersionsRequest { BucketName = bucket, Prefix = "docs/a.txt" });
        // Two versions of docs/a.txt, the original and the changed text, show the edit was
        // uploaded as a new version. The end_entry above lists only a.txt, so b.txt was not sent
        // again.
        Assert.Equal(2, versions.Versions.Count);
    }

    [Fact]
    public async Task Selected_folders_only_are_backed_up_and_a_missing_folder_fails_its_entry()
    {
        var bucket = await CreateVersionedBucketAsync();
        var docs = MakeSource("docs", ("a.txt", "alpha"));
        var photos = MakeSource("photos", ("p.jpg", "picture"));
        // This folder is configured but never created, so its entry has to fail with a "not found"
        // message.
        var missing = Path.Combine(TestEnvironment.Root, "no-such-folder");
        await SaveAsync(S3Settings(bucket, Folder(docs, "docs"), Folder(photos, "photos"), Folder(missing, "gone")));

        // Passing photos limits the run to that folder, so the missing folder is not attempted.
        // The run succeeds and only photos/p.jpg is uploaded.
        var selectedRun = await BackupAsync(null, photos);
        Assert.True(selectedRun.IsSuccess);
        Assert.Equal(["photos/p.jpg"], await ListKeysAsync(bucket));

        var fullRun = await BackupAsync();

        // Over all folders, the missing one fails while the others succeed. The run reports
        // failure with exit code 1, the saved status is unsuccessful, and the activity entry is
        // "partial".
        Assert.False(fullRun.IsSuccess);
        Assert.Equal(1, fullRun.ExitCode);
        var state = await TestEnvironment.BackupStateStore().LoadAsync();
        var failed = state.History.Single(h => h.LocalPath == missing);
        Assert.Equal("Failed", failed.Result);
        Assert.Contains("not found", failed.Message);
        Assert.False(state.Status!.Success);
        Assert.Equal("partial", (await TestEnvironment.OperationHistoryStore().LoadAsync()).Entries[0].Status);
    }
}
