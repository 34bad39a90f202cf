/*
 * Checks that syncing schedules creates and removes scheduled tasks by calling schtasks. schtasks
 * records each task as a JSON file in the folder named by RV_SCHTASKS_DATA. Tasks() reads those
 * files back as task names mapped to argument lists. The tests compare the joined arguments, and
 * the error text that schtasks returns for an invalid start time.
 */
using System.Text.Json;
using RemoteVault.Core.Services;
using Xunit;

namespace RemoteVault.Core.Tests;

/// <summary>Scheduled backups through schtasks, answered by stubs/schtasks (on PATH through scripts/test.sh).</summary>
public sealed class SchedulingTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder and sees
    /// only the tasks it recorded.
    /// </summary>
    private readonly string _tasksFolder = TestEnvironment.NewFolder("schtasks");
    private readonly WindowsTaskSchedulerService _service = new();

    public SchedulingTests() => Environment.SetEnvironmentVariable("RV_SCHTASKS_DATA", _tasksFolder);

    /// <summary>
    /// File backup runs daily at the given time and database full backup weekly on Friday at 01:00;
    /// the diff schedule is disabled. Only the file schedule's enabled flag and time vary between
    /// calls.
    /// </summary>
    private static StoredAppConfig Config(bool fileEnabled, string fileTime = "03:30") => new()
    {
        FileBackupSchedule = new StoredBackupSchedule { Enabled = fileEnabled, Frequency = "daily", DailyTime = fileTime },
        DatabaseFullBackupSchedule = new StoredBackupSchedule { Enabled = true, Frequency = "weekly", Weekday = "friday", DailyTime = "01:00" },
        DatabaseDiffBackupSchedule = new StoredBackupSchedule { Enabled = false, BackupType = "diff" }
    };

    /// <summary>
    /// Each file holds one task, with TaskName and Arguments. Two files with the same task name
    /// would make ToDictionary throw.
    /// </summary>
    private Dictionary<string, string[]> Tasks() => Directory.GetFiles(_tasksFolder)
        .Select(path => JsonDocument.Parse(File.ReadAllText(path)).RootElement)
        .ToDictionary(
            task => task.GetProperty("TaskName").GetString()!,
            task => task.GetProperty("Arguments").EnumerateArray().Select(a => a.GetString()!).ToArray());

    [Fact]
    public async Task Sync_creates_a_task_per_enabled_schedule_and_removes_a_disabled_one()
    {
        var result = await _service.SyncAsync(Config(fileEnabled: true), BackupStorageLayout.ConfigPath);

        Assert.True(result.IsSuccess, result.Message);
        var tasks = Tasks();
        // Only enabled schedules get a task, each under the RemoteVault\ folder. The disabled diff
        // schedule gets none.
        Assert.Equal(["RemoteVault\\Database Full Backup", "RemoteVault\\File Backup"], tasks.Keys.Order());
        var file = string.Join(" ", tasks["RemoteVault\\File Backup"]);
        // The file task runs the current executable with --run-scheduled-backup, daily at 03:30,
        // and /F replaces any existing task.
        Assert.EndsWith("\" --run-scheduled-backup /SC DAILY /ST 03:30 /F", file);
        Assert.Contains($"/TR \"{Environment.ProcessPath}\"", file);
        // The weekday "friday" becomes /D FRI on a weekly schedule.
        Assert.EndsWith(" --run-scheduled-db-full-backup /SC WEEKLY /D FRI /ST 01:00 /F", string.Join(" ", tasks["RemoteVault\\Database Full Backup"]));

        // Syncing again with the file schedule off removes its task and leaves the database task
        // in place.
        var again = await _service.SyncAsync(Config(fileEnabled: false), BackupStorageLayout.ConfigPath);

        Assert.True(again.IsSuccess, again.Message);
        Assert.Equal(["RemoteVault\\Database Full Backup"], Tasks().Keys);
    }

    [Fact]
    public async Task Sync_reports_the_error_schtasks_gives()
    {
        // 25:00 is not a valid time. The error text from schtasks is passed through, together with
        // the schedule name "File Backup".
        var result = await _service.SyncAsync(Config(fileEnabled: true, fileTime: "25:00"), BackupStorageLayout.ConfigPath);

        Assert.False(result.IsSuccess);
        Assert.Contains("File Backup", result.Message);
        Assert.Contains("ERROR: Invalid starttime value.", result.Message);
    }
}
