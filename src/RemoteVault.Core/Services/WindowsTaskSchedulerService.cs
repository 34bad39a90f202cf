/*
 * SyncAsync walks three fixed schedules in order: files, then full and differential database
 * backups. It creates or replaces each enabled task and deletes each disabled one, stopping at the
 * first error. RunSchtasksAsync runs schtasks without a window and returns its exit code and error
 * text.
 */
using System.Diagnostics;

namespace RemoteVault.Core.Services;

/// <summary>
/// Keeps one Windows Task Scheduler task per backup schedule, under the RemoteVault task folder,
/// through schtasks. Each task starts this program with the switch of its scheduled run.
/// </summary>
public sealed class WindowsTaskSchedulerService : IBackupSchedulingService
{
    /// <summary>
    /// Task names are built as "RemoteVault\&lt;name&gt;", which places them in that Task Scheduler
    /// folder.
    /// </summary>
    private const string TaskFolder = "RemoteVault";

    public async Task<BackupScheduleSyncResult> SyncAsync(StoredAppConfig config, string configPath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        // The order here sets which task is updated first, and so which ones have already changed
        // when a later one fails.
        var tasks = new (string Name, StoredBackupSchedule Schedule, string Switch)[]
        {
            ("File Backup", config.FileBackupSchedule, "--run-scheduled-backup"),
            ("Database Full Backup", config.DatabaseFullBackupSchedule, "--run-scheduled-db-full-backup"),
            ("Database Differential Backup", config.DatabaseDiffBackupSchedule, "--run-scheduled-db-diff-backup"),
        };

        var enabled = 0;
        foreach (var (name, schedule, runSwitch) in tasks)
        {
            var taskName = TaskFolder + "\\" + name;
            // /F replaces an existing task on create and skips the confirmation prompt on delete.
            var (exitCode, error) = schedule.Enabled
                ? await RunSchtasksAsync(BuildCreateArguments(taskName, schedule, runSwitch), cancellationToken)
                : await RunSchtasksAsync(["/Delete", "/TN", taskName, "/F"], cancellationToken);

            // Deleting a task that does not exist is treated as success, so turning off an
            // already-absent schedule does not fail. The check relies on schtasks' message text.
            var missingTask = !schedule.Enabled && error.Contains("cannot find", StringComparison.OrdinalIgnoreCase);
            // Returns on the first failure. Tasks earlier in the list keep their changes, and
            // later ones are not touched.
            if (exitCode != 0 && !missingTask)
            {
                return new BackupScheduleSyncResult
                {
                    IsSuccess = false,
                    Message = $"the scheduled task '{name}' could not be updated: {error}"
                };
            }

            // Only created tasks are counted; deletions are not.
            enabled += schedule.Enabled ? 1 : 0;
        }

        return new BackupScheduleSyncResult
        {
            IsSuccess = true,
            Message = enabled == 0 ? "No backups are scheduled." : $"{enabled} scheduled backup task(s) updated."
        };
    }

    /// <summary>
    /// Repair is a full resync. The sync result is discarded, so failures are not reported to the
    /// caller.
    /// </summary>
    public async Task RepairTaskActionsAsync(StoredAppConfig config, string configPath, CancellationToken cancellationToken = default)
    {
        await SyncAsync(config, configPath, cancellationToken);
    }

    private static List<string> BuildCreateArguments(string taskName, StoredBackupSchedule schedule, string runSwitch)
    {
        // The program path is quoted inside /TR so paths with spaces work; the task starts this
        // same executable with the run switch.
        var arguments = new List<string> { "/Create", "/TN", taskName, "/TR", $"\"{Environment.ProcessPath}\" {runSwitch}" };
        // A null frequency counts as daily; the value is trimmed and lowercased before matching.
        switch ((schedule.Frequency ?? "daily").Trim().ToLowerInvariant())
        {
            // Hourly applies only for 1–23 hours. Any other interval, 24 included, falls through
            // to a daily task.
            case "hourly" when schedule.IntervalHours is >= 1 and < 24:
                arguments.AddRange(["/SC", "HOURLY", "/MO", schedule.IntervalHours.ToString()]);
                break;
            case "weekly":
                // Uses the weekday's first three letters in upper case, so "Wednesday" gives
                // "WED"; a null weekday gives "MON".
                arguments.AddRange(["/SC", "WEEKLY", "/D", (schedule.Weekday ?? "monday").Trim()[..3].ToUpperInvariant()]);
                break;
            case "monthly":
                arguments.AddRange(["/SC", "MONTHLY", "/D", schedule.DayOfMonth.ToString()]);
                break;
            default:
                arguments.AddRange(["/SC", "DAILY"]);
                break;
        }

        // Every frequency gets DailyTime as its start time.
        arguments.AddRange(["/ST", schedule.DailyTime, "/F"]);
        return arguments;
    }

    private static async Task<(int ExitCode, string Error)> RunSchtasksAsync(IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "schtasks",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each item separately, so a name like "RemoteVault\File Backup" stays
        // one argument.
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(startInfo)!;
            // The stdout read is started before awaiting stderr, so both pipes drain together and
            // a full pipe cannot stall schtasks.
            var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = await process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            // stderr is used as the error text when it has content; otherwise trimmed stdout is
            // used, which is where the "cannot find" message is looked for.
            return (process.ExitCode, string.IsNullOrWhiteSpace(stderr) ? (await stdout).Trim() : stderr.Trim());
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // A launch failure becomes exit code -1, so SyncAsync reports it instead of throwing.
            // Other exceptions, such as cancellation, still propagate.
            return (-1, "schtasks could not be started: " + ex.Message);
        }
    }
}
