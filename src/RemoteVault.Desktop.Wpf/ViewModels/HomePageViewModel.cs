/*
 * Builds the home page of a WPF backup app from three sources: the app-state summary, the stored
 * config and the operation history. LoadAsync reads all three, sorts the history newest first by
 * Sequence, and fills every card from that one ordered list plus the config. The static helpers
 * share NormalizeStatus, which reduces an entry to "success", "partial" or "failed", and
 * FormatTimestamp, which produces relative local times. The greeting and tip are set in the
 * constructor and again on each load. All other fields keep their "Checking..." placeholders until
 * LoadAsync has finished.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RemoteVault.Core.Services;
using RemoteVault.Contracts.Dtos;

namespace RemoteVault.Desktop.WPF.ViewModels;

public partial class HomePageViewModel : ObservableObject
{
    /// <summary>
    /// Injected through the constructor and read once per LoadAsync call; this class never writes
    /// through them.
    /// </summary>
    private readonly IAppStateService _appStateService;
    private readonly IOperationHistoryStore _operationHistoryStore;
    private readonly IAppConfigStore _configStore;
    /// <summary>
    /// The CommunityToolkit source generator turns each [ObservableProperty] field into a public
    /// property (for example GreetingTitle) that raises PropertyChanged. The initializers are what
    /// the page shows before the first load completes.
    /// </summary>
    [ObservableProperty]
    private string _greetingTitle = "Welcome back";
    [ObservableProperty]
    private string _greetingSubtitle = "Here is how your backups are doing.";
    [ObservableProperty]
    private string _motdTitle = "Tip";
    [ObservableProperty]
    private string _motdMessage = "A backup is only proven once you have restored from it. Try a test restore now and then.";
    [ObservableProperty]
    private string _operationsPulseTitle = "Latest activity";
    [ObservableProperty]
    private string _operationsPulseValue = "Checking...";
    [ObservableProperty]
    private string _operationsPulseDetail = "Loading the latest activity.";
    [ObservableProperty]
    private string _configurationTitle = "Configuration";
    [ObservableProperty]
    private string _configurationValue = "Checking...";
    [ObservableProperty]
    private string _configurationDetail = "Loading...";
    [ObservableProperty]
    private string _backupTitle = "Last backup";
    [ObservableProperty]
    private string _backupValue = "Checking...";
    [ObservableProperty]
    private string _backupDetail = "No backup summary available yet.";
    [ObservableProperty]
    private string _restoreTitle = "Last restore";
    [ObservableProperty]
    private string _restoreValue = "Checking...";
    [ObservableProperty]
    private string _restoreDetail = "No restore activity recorded yet.";
    [ObservableProperty]
    private string _databaseTitle = "Database backup";
    [ObservableProperty]
    private string _databaseValue = "Checking...";
    [ObservableProperty]
    private string _databaseDetail = "No database backup activity recorded yet.";
    [ObservableProperty]
    private string _storageTitle = "Storage";
    [ObservableProperty]
    private string _storageValue = "Checking...";
    [ObservableProperty]
    private string _storageDetail = "No provider summary available yet.";
    [ObservableProperty]
    private string _nextBackupTitle = "Next backup";
    [ObservableProperty]
    private string _nextBackupValue = "Checking...";
    [ObservableProperty]
    private string _nextBackupDetail = "Loading the file backup schedule.";
    [ObservableProperty]
    private string _historyHeadline = "Recent activity";
    [ObservableProperty]
    private string _historySubtitle = "The most recent backups and restores on this computer.";
    [ObservableProperty]
    private string _protectionCoverageTitle = "Protected folders";
    [ObservableProperty]
    private string _protectionCoverageValue = "Checking...";
    [ObservableProperty]
    private string _protectionCoverageDetail = "Loading...";
    [ObservableProperty]
    private string _recentReliabilityTitle = "Success rate";
    [ObservableProperty]
    private string _recentReliabilityValue = "Checking...";
    [ObservableProperty]
    private string _recentReliabilityDetail = "Loading...";
    [ObservableProperty]
    private string _recoveryReadinessTitle = "Restore tested";
    [ObservableProperty]
    private string _recoveryReadinessValue = "Checking...";
    [ObservableProperty]
    private string _recoveryReadinessDetail = "Loading...";
    /// <summary>
    /// ApplyHero overwrites the four hero fields on every load, so these initial values only matter
    /// before then.
    /// </summary>
    [ObservableProperty]
    private string _heroTitle = "Checking your backups...";
    [ObservableProperty]
    private string _heroDetail = string.Empty;
    [ObservableProperty]
    private string _heroGlyph = "\uE946";
    [ObservableProperty]
    private string _heroActionText = "Back up now";
    /// <summary>
    /// Set on each load from whether the config store returned a config at all. The contents of
    /// that config are not checked here.
    /// </summary>
    [ObservableProperty]
    private bool _isConfigured;
    /// <summary>
    /// Set to true only as the last step of LoadAsync, and nothing here sets it back to false. If
    /// any of the three loads throws, it stays false.
    /// </summary>
    [ObservableProperty]
    private bool _isLoaded;

    /// <summary>
    /// Holds the history snapshot only when that snapshot reports NeedsRecovery; otherwise it is
    /// null. It is replaced on every load, so a recovered history clears it on the next LoadAsync.
    /// </summary>
    public OperationHistorySnapshot? PendingHistoryRecovery { get; private set; }

    /// <summary>
    /// Always the same collection instance, so view bindings stay attached. LoadAsync clears it and
    /// refills it with up to six entries, or with one placeholder when there is no history.
    /// </summary>
    public ObservableCollection<HomeActivityItem> RecentActivity { get; } = new();

    /// <summary>
    /// The greeting and tip are set here so they show even before the first LoadAsync runs.
    /// </summary>
    public HomePageViewModel(IAppStateService appStateService, IOperationHistoryStore operationHistoryStore, IAppConfigStore configStore)
    {
        _appStateService = appStateService;
        _operationHistoryStore = operationHistoryStore;
        _configStore = configStore;
        SetGreeting();
        SetMotd();
    }

    /// <summary>
    /// The three loads are awaited one after another, and no property changes until all of them
    /// succeed. A throw or cancellation leaves every card on its previous text.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // These run again so a page kept open across noon or midnight picks up the new time-of-day
        // greeting and the day's tip.
        SetGreeting();
        SetMotd();
        var summary = await _appStateService.LoadSummaryAsync(cancellationToken);
        var config = await _configStore.LoadAsync(cancellationToken);
        var historySnapshot = await _operationHistoryStore.LoadAsync(cancellationToken);
        PendingHistoryRecovery = historySnapshot.NeedsRecovery ? historySnapshot : null;
        // Sorting by Sequence rather than timestamp puts the newest recorded entry at index 0.
        // Every helper below relies on this order: FirstOrDefault means "latest", and Take(n)
        // means "most recent n".
        var ordered = historySnapshot.Entries.OrderByDescending(e => e.Sequence).ToList();

        IsConfigured = config is not null;
        // Decides the hero state on its own. It reads the same config and list as the cards below
        // but writes only the hero fields.
        ApplyHero(config, ordered);
        ConfigurationValue = config is null ? "Setup required" : "Configured";
        ConfigurationDetail = config is null
            ? "Open Settings to choose your storage and the folders to protect."
            : $"Health: {summary.HealthState}";

        // The categories "backup", "restore" and "dbbackup" are matched case-insensitively. Each
        // card shows the time and the normalized status of the latest matching entry.
        BackupValue = FindLatestTimestamp(ordered, "backup");
        BackupDetail = DescribeLatest(ordered, "backup", "No backup activity recorded yet.");
        RestoreValue = FindLatestTimestamp(ordered, "restore");
        RestoreDetail = DescribeLatest(ordered, "restore", "No restore activity recorded yet.");

        DatabaseValue = FindLatestTimestamp(ordered, "dbbackup");
        DatabaseDetail = DescribeLatest(ordered, "dbbackup", "No database backup activity recorded yet.");

        // A config with a blank bucket name still shows "Not set up" on this card, even though
        // IsConfigured is true.
        StorageValue = config is null || string.IsNullOrWhiteSpace(config.BucketName)
            ? "Not set up"
            : config.BucketName;
        // For example, provider "AWS" with its endpoint gives "Amazon S3 · " followed by the
        // endpoint.
        StorageDetail = config is null
            ? "Choose your storage in Settings."
            : $"{DescribeProvider(config.Provider)} · {config.Endpoint}";

        // A missing config or a missing schedule both count as disabled, so
        // summary.NextBackupDisplay is shown only when a schedule exists and is enabled.
        var fileBackupEnabled = config?.FileBackupSchedule?.Enabled ?? false;
        NextBackupValue = fileBackupEnabled ? summary.NextBackupDisplay : "Not scheduled";
        NextBackupDetail = fileBackupEnabled
            ? "Scheduled file backups run through Windows Task Scheduler."
            : "Enable a file backup schedule in Settings to run backups automatically.";

        ProtectionCoverageValue = BuildProtectionCoverageValue(config);
        ProtectionCoverageDetail = config is null
            ? "No folders are protected yet."
            : BuildProtectionCoverageDetail(config);
        RecentReliabilityValue = BuildRecentReliabilityValue(ordered);
        RecentReliabilityDetail = BuildRecentReliabilityDetail(ordered);
        RecoveryReadinessValue = BuildRecoveryReadinessValue(ordered);
        RecoveryReadinessDetail = BuildRecoveryReadinessDetail(ordered);
        OperationsPulseValue = BuildOperationsPulseValue(ordered);
        OperationsPulseDetail = BuildOperationsPulseDetail(ordered, config);

        RecentActivity.Clear();
        // Entries beyond the six newest are not shown here, though the success-rate cards look at
        // up to ten.
        foreach (var entry in ordered.Take(6))
        {
            var normalizedStatus = NormalizeStatus(entry);
            var appearance = BuildActivityAppearance(normalizedStatus);
            // When an entry has no Detail, the row falls back to its Source and Target joined by
            // an arrow.
            RecentActivity.Add(new HomeActivityItem
            {
                Timestamp = FormatTimestamp(entry.TimestampUtc),
                Category = FormatCategory(entry.Category),
                Summary = entry.Summary,
                Detail = string.IsNullOrWhiteSpace(entry.Detail) ? $"{entry.Source} -> {entry.Target}" : entry.Detail,
                Status = FormatStatus(normalizedStatus),
                StatusGlyph = appearance.Glyph,
                StatusBackground = appearance.Background
            });
        }

        // A separate placeholder row is added so the list is never empty in the view.
        if (RecentActivity.Count == 0)
        {
            RecentActivity.Add(new HomeActivityItem
            {
                Timestamp = "No entries yet",
                Category = "Activity",
                Summary = "Backups and restores will be listed here once they have run.",
                Detail = "Run a backup to get started.",
                Status = "Ready",
                StatusGlyph = "\uE73E",
                StatusBackground = ActivityNeutralBrush
            });
        }

        IsLoaded = true;
    }

    /// <summary>
    /// Uses the local clock. Hours 0–11 give morning, 12–17 afternoon and 18–23 evening; for
    /// example, 17:59 still reads "Good afternoon".
    /// </summary>
    private void SetGreeting()
    {
        var hour = DateTime.Now.Hour;
        var timeOfDay = hour switch { < 12 => "Good morning", < 18 => "Good afternoon", _ => "Good evening" };
        GreetingTitle = $"{timeOfDay}, {Environment.UserName}";
        GreetingSubtitle = "Here is how your backups are doing.";
    }

    /// <summary>
    /// The tip changes once a day and stays fixed during that day. Day of year modulo 4 picks it:
    /// day 45 gives 45 % 4 = 1, the second tip.
    /// </summary>
    private void SetMotd()
    {
        var motds = new[]
        {
            ("Tip", "A backup is only proven once you have restored from it. Try a test restore now and then."),
            ("Tip", "Run a small test restore after big changes to what you back up."),
            ("Reminder", "If you rotate your storage keys, update them in Settings before the next scheduled backup."),
            ("Did you know", "Older versions of a file can be restored from the Restore page with the Versions button.")
        };
        var pick = motds[DateTime.Today.DayOfYear % motds.Length];
        MotdTitle = pick.Item1;
        MotdMessage = pick.Item2;
    }

    /// <summary>
    /// Works on the newest-first list, so the first match is the latest run of that category. The
    /// result looks like "OK | " followed by the summary.
    /// </summary>
    private static string DescribeLatest(IReadOnlyList<OperationHistoryEntry> entries, string category, string fallback)
    {
        var entry = entries.FirstOrDefault(e => string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase));
        return entry is null ? fallback : $"{FormatStatus(NormalizeStatus(entry))} | {entry.Summary}";
    }

    private static string FindLatestTimestamp(IReadOnlyList<OperationHistoryEntry> entries, string category)
    {
        var entry = entries.FirstOrDefault(e => string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase));
        return entry is null ? "No runs yet" : FormatTimestamp(entry.TimestampUtc);
    }

    /// <summary>
    /// Text that does not parse is returned unchanged. Parsed values go through ToLocalTime, which
    /// treats an unspecified kind as UTC. Today and yesterday get a relative prefix, other years
    /// include the year, and everything else shows day and month.
    /// </summary>
    private static string FormatTimestamp(string ts)
    {
        if (!DateTime.TryParse(ts, out var dt))
            return ts;
        var local = dt.ToLocalTime();
        var today = DateTime.Today;
        if (local.Date == today) return $"Today, {local:HH:mm}";
        if (local.Date == today.AddDays(-1)) return $"Yesterday, {local:HH:mm}";
        if (local.Year != today.Year) return local.ToString("d MMM yyyy, HH:mm");
        return local.ToString("d MMM, HH:mm");
    }

    /// <summary>
    /// A null id is treated as empty and gives "Storage". Matching is case-insensitive, so "AWS"
    /// maps to "Amazon S3", while an unlisted id such as "MinIO" comes back lowercased as "minio".
    /// </summary>
    private static string DescribeProvider(string providerId)
    {
        return (providerId ?? string.Empty).ToLowerInvariant() switch
        {
            "aws" => "Amazon S3",
            "azure" => "Azure Blob",
            "wasabi" => "Wasabi",
            "contabo" => "Contabo",
            "hetzner" => "Hetzner",
            "remote" => "Remote",
            "" => "Storage",
            var unknown => unknown
        };
    }

    /// <summary>
    /// Checks its cases in a fixed order, and the first match wins: no config, no backup yet, last
    /// backup not successful, stale backup without a schedule, and finally backed up. Each early
    /// case returns before the later ones are considered.
    /// </summary>
    private void ApplyHero(StoredAppConfig? config, IReadOnlyList<OperationHistoryEntry> ordered)
    {
        if (config is null)
        {
            HeroGlyph = "\uE946";
            HeroTitle = "Let's set up your backups";
            HeroDetail = "Choose where backups are stored and which folders to protect.";
            HeroActionText = "Open Settings";
            return;
        }

        // Every configured case shares this action text; only the no-config case points to
        // Settings.
        HeroActionText = "Back up now";

        var foldersCount = config.BackupFolders.Count;
        var foldersLabel = foldersCount == 1 ? "1 folder" : $"{foldersCount} folders";
        // Only the latest "backup" entry matters here. Database backups and restores do not affect
        // the hero.
        var lastBackup = ordered.FirstOrDefault(e => string.Equals(e.Category, "backup", StringComparison.OrdinalIgnoreCase));

        if (lastBackup is null)
        {
            HeroGlyph = "\uE946";
            HeroTitle = "No backup has run yet";
            HeroDetail = $"{foldersLabel} ready to back up to {config.BucketName}.";
            return;
        }

        var when = FormatTimestamp(lastBackup.TimestampUtc);
        // "partial" counts as a problem too, because only "success" passes this check.
        if (!string.Equals(NormalizeStatus(lastBackup), "success", StringComparison.OrdinalIgnoreCase))
        {
            HeroGlyph = "\uE7BA";
            HeroTitle = "The last backup had problems";
            HeroDetail = $"{when}: {lastBackup.Summary} Open Backup to see the log and try again.";
            return;
        }

        // TotalDays is truncated to whole days, so 7.9 days gives 7. An unparseable timestamp
        // gives 0 and is therefore treated as recent.
        var daysAgo = DateTime.TryParse(lastBackup.TimestampUtc, out var dt)
            ? (int)(DateTime.Now - dt.ToLocalTime()).TotalDays
            : 0;

        // With an enabled file backup schedule, an old backup never triggers this warning and
        // falls through to the backed-up state.
        if (daysAgo >= 7 && config.FileBackupSchedule?.Enabled != true)
        {
            HeroGlyph = "\uE7BA";
            HeroTitle = $"Your last backup was {daysAgo} days ago";
            HeroDetail = $"{foldersLabel} protected in {config.BucketName}. Back up now, or set a schedule in Settings.";
            return;
        }

        HeroGlyph = "\uE930";
        HeroTitle = "Your files are backed up";
        // Lowercases the first character of the formatted time so "Today, 09:05" reads "Last
        // backup today, 09:05."
        HeroDetail = $"Last backup {char.ToLowerInvariant(when[0])}{when[1..]}. {foldersLabel} protected in {config.BucketName}.";
    }

    /// <summary>
    /// Any category other than the three known ones is labelled "Activity".
    /// </summary>
    private static string FormatCategory(string category)
        => category.ToLowerInvariant() switch
        {
            "backup" => "Backup",
            "dbbackup" => "Database",
            "restore" => "Restore",
            _ => "Activity"
        };

    /// <summary>
    /// Maps the normalized statuses to display labels; any other value becomes "Ready".
    /// </summary>
    private static string FormatStatus(string status)
        => status.ToLowerInvariant() switch
        {
            "success" => "OK",
            "partial" => "Warning",
            "failed" => "Failed",
            _ => "Ready"
        };

    /// <summary>
    /// Returns "None" for both a missing config and an empty folder list. One folder uses the
    /// singular form.
    /// </summary>
    private static string BuildProtectionCoverageValue(StoredAppConfig? config)
    {
        if (config?.BackupFolders is null || config.BackupFolders.Count == 0)
        {
            return "None";
        }

        return config.BackupFolders.Count == 1
            ? "1 folder"
            : $"{config.BackupFolders.Count} folders";
    }

    /// <summary>
    /// A blank bucket name is shown as "no bucket selected" instead of an empty gap in the
    /// sentence.
    /// </summary>
    private static string BuildProtectionCoverageDetail(StoredAppConfig config)
    {
        var bucket = string.IsNullOrWhiteSpace(config.BucketName) ? "no bucket selected" : config.BucketName;
        return $"{config.BackupFolders.Count} folder(s) backed up to {bucket}.";
    }

    /// <summary>
    /// Counts the ten most recent entries of every category together. For example, 7 successes out
    /// of 9 gives 77.78, rounded to 78%. A midpoint such as 1 of 8 (12.5) rounds up to 13.
    /// </summary>
    private static string BuildRecentReliabilityValue(IReadOnlyList<OperationHistoryEntry> ordered)
    {
        var recent = ordered.Take(10).ToList();
        if (recent.Count == 0)
        {
            return "No runs yet";
        }

        var successCount = recent.Count(e => string.Equals(NormalizeStatus(e), "success", StringComparison.OrdinalIgnoreCase));
        var percent = (int)Math.Round(successCount * 100.0 / recent.Count, MidpointRounding.AwayFromZero);
        return $"{percent}% success";
    }

    /// <summary>
    /// Uses the same ten-entry window and success test as the value above, so the two cards always
    /// agree.
    /// </summary>
    private static string BuildRecentReliabilityDetail(IReadOnlyList<OperationHistoryEntry> ordered)
    {
        var recent = ordered.Take(10).ToList();
        if (recent.Count == 0)
        {
            return "Nothing has run yet.";
        }

        var successCount = recent.Count(e => string.Equals(NormalizeStatus(e), "success", StringComparison.OrdinalIgnoreCase));
        return $"{successCount} of the last {recent.Count} runs finished without problems.";
    }

    /// <summary>
    /// Only the latest restore is checked. A "partial" restore is reported as "Last restore
    /// failed".
    /// </summary>
    private static string BuildRecoveryReadinessValue(IReadOnlyList<OperationHistoryEntry> ordered)
    {
        var restore = ordered.FirstOrDefault(e => string.Equals(e.Category, "restore", StringComparison.OrdinalIgnoreCase));
        if (restore is null)
        {
            return "Not yet";
        }

        if (!string.Equals(NormalizeStatus(restore), "success", StringComparison.OrdinalIgnoreCase))
        {
            return "Last restore failed";
        }

        return "Yes";
    }

    /// <summary>
    /// Combines the latest restore's formatted time with its status label, for example "Yesterday,
    /// 14:10 | OK".
    /// </summary>
    private static string BuildRecoveryReadinessDetail(IReadOnlyList<OperationHistoryEntry> ordered)
    {
        var restore = ordered.FirstOrDefault(e => string.Equals(e.Category, "restore", StringComparison.OrdinalIgnoreCase));
        return restore is null
            ? "You have not restored anything yet. A test restore confirms your backups work."
            : $"{FormatTimestamp(restore.TimestampUtc)} | {FormatStatus(NormalizeStatus(restore))}";
    }

    /// <summary>
    /// Looks at the newest entry of any category and shows category and status, for example "Backup
    /// / OK".
    /// </summary>
    private static string BuildOperationsPulseValue(IReadOnlyList<OperationHistoryEntry> ordered)
    {
        var latest = ordered.FirstOrDefault();
        return latest is null
            ? "Quiet"
            : $"{FormatCategory(latest.Category)} / {FormatStatus(NormalizeStatus(latest))}";
    }

    /// <summary>
    /// With no history at all, the text depends on whether setup is done. Otherwise it shows the
    /// newest entry's time and summary.
    /// </summary>
    private static string BuildOperationsPulseDetail(IReadOnlyList<OperationHistoryEntry> ordered, StoredAppConfig? config)
    {
        var latest = ordered.FirstOrDefault();
        if (latest is null)
        {
            return config is null
                ? "Finish setup in Settings to start backing up."
                : "Nothing has run yet. Your first backup will show up here.";
        }

        return $"{FormatTimestamp(latest.TimestampUtc)} | {latest.Summary}";
    }

    /// <summary>
    /// Text in Summary or Detail takes priority over the Status field. Any of the words failed,
    /// error, issue or fatal gives "failed", and matching is by substring, so "errors" also counts.
    /// Otherwise a recognized status is kept as it is. An unrecognized or empty status becomes
    /// "partial" if the text mentions a warning, and "success" otherwise.
    /// </summary>
    private static string NormalizeStatus(OperationHistoryEntry entry)
    {
        var normalized = (entry.Status ?? string.Empty).Trim().ToLowerInvariant();
        var combined = $"{entry.Summary} {entry.Detail}".ToLowerInvariant();

        if (combined.Contains("failed") || combined.Contains("error") || combined.Contains("issue") || combined.Contains("fatal"))
        {
            return "failed";
        }

        if (normalized is "failed" or "partial" or "success")
        {
            return normalized;
        }

        // For example, status "done" with summary "Finished with warning" gives "partial". Status
        // "success" with the same summary stays "success", because a recognized status is returned
        // before this line.
        return combined.Contains("warning") ? "partial" : "success";
    }

    /// <summary>
    /// Static brushes, shared by every activity row and every instance of this view model, with one
    /// fixed colour per normalized status.
    /// </summary>
    private static readonly System.Windows.Media.Brush ActivitySuccessBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 20, 120, 92));
    private static readonly System.Windows.Media.Brush ActivityWarningBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 201, 122, 0));
    private static readonly System.Windows.Media.Brush ActivityFailureBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 175, 55, 55));
    private static readonly System.Windows.Media.Brush ActivityNeutralBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 92, 103, 115));

    /// <summary>
    /// Chooses the row glyph and background from the normalized status. Any other value gets the
    /// neutral brush but the same glyph as success.
    /// </summary>
    private static ActivityAppearance BuildActivityAppearance(string status)
        => status.ToLowerInvariant() switch
        {
            "success" => new ActivityAppearance("\uE73E", ActivitySuccessBrush),
            "partial" => new ActivityAppearance("\uE7BA", ActivityWarningBrush),
            "failed" => new ActivityAppearance("\uEA39", ActivityFailureBrush),
            _ => new ActivityAppearance("\uE73E", ActivityNeutralBrush)
        };
}
