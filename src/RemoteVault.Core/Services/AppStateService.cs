/*
 * Builds the app summary from the stored config and the saved backup state. The health text comes
 * from whether a usable configuration file exists and from the last backup status. The next-run
 * time is worked out from the file backup schedule only.
 */
using System.Globalization;
using RemoteVault.Contracts.Dtos;

namespace RemoteVault.Core.Services;

public sealed class AppStateService : IAppStateService
{
    private readonly IAppConfigStore _configStore;
    private readonly IBackupStateStore _backupStateStore;

    public AppStateService(IAppConfigStore configStore, IBackupStateStore backupStateStore)
    {
        _configStore = configStore;
        _backupStateStore = backupStateStore;
    }

    public async Task<AppSummaryDto> LoadSummaryAsync(CancellationToken cancellationToken = default)
    {
        // Config may come back null; the schedule lookup below uses null-conditional access for
        // that case.
        var config = await _configStore.LoadAsync(cancellationToken);
        var state = await _backupStateStore.LoadAsync(cancellationToken);
        var status = state.Status;

        // Checks in order: no usable config file gives "Setup required"; no status gives "Ready,
        // no backup yet"; otherwise the result depends on the Success flag.
        var health = !_configStore.HasUsableConfigurationFile()
            ? "Setup required"
            : status is null
                ? "Ready, no backup yet"
                : status.Success ? "Healthy" : "Last backup failed";

        return new AppSummaryDto
        {
            HealthState = health,
            LastBackupDisplay = status is null ? "No backup yet" : status.Time,
            NextBackupDisplay = GetNextRun(config?.FileBackupSchedule, DateTime.Now)?.ToString("yyyy-MM-dd HH:mm") ?? "Not scheduled"
        };
    }

    /// <summary>
    /// Returns the first slot strictly after now, or null when the schedule is missing or disabled.
    /// Example: DailyTime 03:30, hourly every 4 hours, now 10:15 gives 03:30, then 07:30, then
    /// 11:30.
    /// </summary>
    private static DateTime? GetNextRun(StoredBackupSchedule? schedule, DateTime now)
    {
        if (schedule is not { Enabled: true })
        {
            return null;
        }

        // DailyTime must be in "HH:mm" form under the invariant culture; an unparsable value falls
        // back to 02:00.
        var time = TimeSpan.TryParseExact(schedule.DailyTime, @"hh\:mm", CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : new TimeSpan(2, 0, 0);
        // Hourly intervals are clamped to 1–24 hours. Every other frequency, weekly and monthly
        // included, steps by one day here.
        var step = string.Equals(schedule.Frequency, "hourly", StringComparison.OrdinalIgnoreCase)
            ? TimeSpan.FromHours(Math.Clamp(schedule.IntervalHours, 1, 24))
            : TimeSpan.FromDays(1);

        var next = now.Date + time;
        // Walks back from today's anchor while the earlier slot is still after now. Example: step
        // 1h, anchor 03:30, now 01:00 stops at 01:30.
        while (next - step > now)
        {
            next -= step;
        }

        // Walks forward until the slot is strictly later than now. Example: daily at 03:30 with
        // now 04:00 gives 03:30 tomorrow.
        while (next <= now)
        {
            next += step;
        }

        return next;
    }
}
