/*
 * Tests the activity log store, the backup state store and the app summary against real files
 * under the app data folder. The constructor resets that folder first, and TestEnvironment
 * supplies each store and service. Tests cover ordering and sequence numbers, recovery from a
 * damaged activity file, the state round trip, and the summary's health and next-run text.
 */
using RemoteVault.Core.Services;
using Xunit;

namespace RemoteVault.Core.Tests;

public sealed class ActivityAndStateTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so app data is reset before every test.
    /// </summary>
    public ActivityAndStateTests() => TestEnvironment.ResetAppData();

    [Fact]
    public async Task Activity_entries_come_back_newest_first_with_rising_sequence()
    {
        var store = TestEnvironment.OperationHistoryStore();
        await store.AppendAsync(new OperationHistoryEntry { Category = "backup", Summary = "first" });
        await store.AppendAsync(new OperationHistoryEntry { Category = "restore", Summary = "second" });

        var snapshot = await store.LoadAsync();

        Assert.False(snapshot.NeedsRecovery);
        Assert.Equal(["second", "first"], snapshot.Entries.Select(e => e.Summary));
        Assert.Equal([2L, 1L], snapshot.Entries.Select(e => e.Sequence));
    }

    [Fact]
    public async Task Damaged_activity_file_is_kept_until_recovery_and_reset_makes_it_loadable()
    {
        var store = TestEnvironment.OperationHistoryStore();
        Directory.CreateDirectory(BackupStorageLayout.RootDirectory);
        // Writes text that is not JSON straight to the activity file to simulate damage.
        await File.WriteAllTextAsync(BackupStorageLayout.OperationHistoryPath, "garbage, not json");

        var damaged = await store.LoadAsync();
        // The load must flag recovery and point at the damaged file rather than throwing.
        Assert.True(damaged.NeedsRecovery);
        Assert.Equal(BackupStorageLayout.OperationHistoryPath, damaged.RecoveryFilePath);

        // Appending while damaged must leave the file's text exactly as it was, so the damaged
        // data is not overwritten.
        await store.AppendAsync(new OperationHistoryEntry { Summary = "while damaged" });
        Assert.Equal("garbage, not json", await File.ReadAllTextAsync(BackupStorageLayout.OperationHistoryPath));

        // After reset, appends work again, and only the entry added after the reset is present.
        await store.ResetAsync();
        await store.AppendAsync(new OperationHistoryEntry { Summary = "after reset" });

        var repaired = await store.LoadAsync();
        Assert.False(repaired.NeedsRecovery);
        Assert.Equal("after reset", Assert.Single(repaired.Entries).Summary);
    }

    [Fact]
    public async Task Backup_state_round_trips_and_the_empty_files_app_writes_load_as_nothing()
    {
        Directory.CreateDirectory(BackupStorageLayout.RootDirectory);
        // "[]" and "{}" are the empty forms used here. The store turns "{}" into a status with a
        // blank time, and so into null.
        await File.WriteAllTextAsync(BackupStorageLayout.HistoryPath, "[]");
        await File.WriteAllTextAsync(BackupStorageLayout.StatusPath, "{}");
        var store = TestEnvironment.BackupStateStore();

        var empty = await store.LoadAsync();
        Assert.Empty(empty.History);
        Assert.Null(empty.Status);

        // Saves one history entry and a successful status, then reads them back.
        await store.SaveAsync(
            [new BackupHistoryEntry { Time = "2026-01-02 03:04:05", LocalPath = "/data", RemoteDest = "RemoteVault:b/data", Changed = 3, Result = "OK", Message = "Backup completed" }],
            new BackupStatusSnapshot { Time = "2026-01-02 03:04:05", Success = true });

        var loaded = await store.LoadAsync();
        var entry = Assert.Single(loaded.History);
        // Compares three fields at once as a tuple.
        Assert.Equal(("/data", 3, "OK"), (entry.LocalPath, entry.Changed, entry.Result));
        Assert.True(loaded.Status!.Success);
        Assert.Equal("2026-01-02 03:04:05", loaded.Status.Time);
    }

    [Fact]
    public async Task Summary_reports_setup_needed_a_failed_backup_and_the_next_daily_run()
    {
        var service = TestEnvironment.AppStateService();
        // With fresh app data there is no usable config, so health is "Setup required" and nothing
        // is scheduled.
        var notSetUp = await service.LoadSummaryAsync();
        Assert.Equal("Setup required", notSetUp.HealthState);
        Assert.Equal("Not scheduled", notSetUp.NextBackupDisplay);

        // A complete config with a daily 03:30 file schedule, which the test expects to count as
        // usable.
        await TestEnvironment.ConfigStore().SaveAsync(new StoredAppConfig
        {
            Provider = "aws",
            BucketName = "vault",
            Endpoint = "s3.us-east-1.amazonaws.com",
            AccessKey = "a",
            SecretKey = "s",
            BackupFolders = [new StoredBackupFolder { LocalPath = "/data", RemoteSubfolder = "data" }],
            FileBackupSchedule = new StoredBackupSchedule { Enabled = true, Frequency = "daily", DailyTime = "03:30" }
        });
        // A status with Success false should give "Last backup failed", with its time shown
        // verbatim.
        await TestEnvironment.BackupStateStore().SaveAsync([], new BackupStatusSnapshot { Time = "2026-01-02 03:04:05", Success = false });

        var summary = await service.LoadSummaryAsync();

        Assert.Equal("Last backup failed", summary.HealthState);
        Assert.Equal("2026-01-02 03:04:05", summary.LastBackupDisplay);
        // Parses the display string with the same format the service writes.
        var next = DateTime.ParseExact(summary.NextBackupDisplay, "yyyy-MM-dd HH:mm", null);
        // A daily 03:30 schedule must give a next run at 03:30.
        Assert.Equal(new TimeSpan(3, 30, 0), next.TimeOfDay);
        // The next run is after now and no more than one day ahead, since GetNextRun steps a daily
        // schedule by one day.
        Assert.InRange(next - DateTime.Now, TimeSpan.Zero, TimeSpan.FromDays(1));
    }
}
