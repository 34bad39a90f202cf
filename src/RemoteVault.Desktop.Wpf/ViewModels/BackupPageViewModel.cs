/*
 * Shows the configured backup folders, starts full or selected backups and reflects their progress
 * as per-folder status and a running text log. LoadAsync reads the stored configuration once,
 * builds one row per usable folder pair, overlays the last known result of each folder from the
 * saved backup history, and decides whether a backup may run. Both commands funnel into
 * ExecuteBackupAsync, which hands progress events through the captured synchronization context to
 * ApplyProgressEvent. IsBackupRunning is the shared lock-out flag: it disables both commands while
 * a run is in progress and is always cleared in a finally block.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RemoteVault.Core.Services;

namespace RemoteVault.Desktop.WPF.ViewModels;

public partial class BackupPageViewModel : ObservableObject
{
    private readonly IAppConfigStore _localConfigService;
    private readonly IBackupExecutionService _backupExecutionService;
    private readonly IBackupStateStore _backupStateStore;
    /// <summary>
    /// Captured from whatever context is current at construction; progress updates are posted to
    /// it, or run inline when it is null.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;

    /// <summary>
    /// Setting this re-evaluates the selected-backup command and CanTriggerSelectedBackup, because
    /// a highlighted row counts as a selection when no row is ticked.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BackupSelectedSourcesCommand))]
    [NotifyPropertyChangedFor(nameof(CanTriggerSelectedBackup))]
    private BackupSourceStatusItem? _selectedBackupSource;

    public BackupPageViewModel(
        IAppConfigStore localConfigService,
        IBackupExecutionService backupExecutionService,
        IBackupStateStore backupStateStore,
        AppLaunchOptions launchOptions)
    {
        _localConfigService = localConfigService;
        _backupExecutionService = backupExecutionService;
        _backupStateStore = backupStateStore;
        _uiContext = SynchronizationContext.Current;
    }

    public ObservableCollection<BackupSourceStatusItem> BackupSources { get; } = new();

    /// <summary>
    /// Unlike the command CanExecute predicates, these properties also require a valid
    /// configuration.
    /// </summary>
    public bool CanTriggerFullBackup => !IsBackupRunning && HasValidConfiguration;
    public bool CanTriggerSelectedBackup => !IsBackupRunning && HasValidConfiguration && (BackupSources.Any(i => i.IsSelected) || SelectedBackupSource is not null);

    [ObservableProperty]
    private string _pageTitle = "Backup";

    [ObservableProperty]
    private string _pageSubtitle = "Back up your protected folders now, all of them or only the ones you tick.";

    [ObservableProperty]
    private string _statusMessage = "Loading protected folders...";

    [ObservableProperty]
    private string _executionLog = string.Empty;

    [ObservableProperty]
    private bool _isLoaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTriggerFullBackup))]
    [NotifyPropertyChangedFor(nameof(CanTriggerSelectedBackup))]
    private bool _hasValidConfiguration;

    [ObservableProperty]
    private string _configSummary = "Configuration not loaded.";

    [ObservableProperty]
    private string _footerMessage = "Loading...";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTriggerFullBackup))]
    [NotifyPropertyChangedFor(nameof(CanTriggerSelectedBackup))]
    private bool _isBackupRunning;

    /// <summary>
    /// Loads only once per instance: IsLoaded is set only after loading completes, so if the
    /// configuration load throws, a later call tries again.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (IsLoaded)
        {
            return;
        }

        var stored = await _localConfigService.LoadAsync(cancellationToken);
        // With no stored configuration the source table stays empty and both CanTrigger properties
        // stay false.
        if (stored is null)
        {
            HasValidConfiguration = false;
            StatusMessage = "Settings are missing or invalid. Open Settings to set up RemoteVault first.";
            FooterMessage = "No local configuration file found.";
            IsLoaded = true;
            return;
        }

        await ApplyStoredConfigAsync(stored, cancellationToken);
        IsLoaded = true;
    }

    [RelayCommand(CanExecute = nameof(CanRunAnyBackup))]
    private async Task RunFullBackupNow()
    {
        // The command's CanExecute ignores configuration, so the body checks it again before
        // running.
        if (!HasValidConfiguration)
        {
            AppendLog("Configuration is invalid or missing.");
            FooterMessage = "Backup cannot start because configuration is missing.";
            return;
        }

        // An empty path list tells ExecuteBackupAsync to treat every source as included.
        await ExecuteBackupAsync([], "Starting full backup run...");
    }

    [RelayCommand(CanExecute = nameof(CanRunSelectedBackup))]
    private async Task BackupSelectedSources()
    {
        if (!HasValidConfiguration)
        {
            AppendLog("Configuration is invalid or missing.");
            FooterMessage = "Selected backup cannot start because configuration is missing.";
            return;
        }

        // Ticked rows take priority; the highlighted row is used only when nothing is ticked.
        var selected = BackupSources.Where(i => i.IsSelected).ToList();
        if (selected.Count == 0 && SelectedBackupSource is not null)
        {
            selected.Add(SelectedBackupSource);
        }

        if (selected.Count == 0)
        {
            AppendLog("Please select at least one source in the backup table.");
            FooterMessage = "No backup source selected.";
            return;
        }

        var selectedPaths = selected.Select(i => i.LocalFolder).ToArray();
        await ExecuteBackupAsync(selectedPaths, $"Starting backup for {selected.Count} selected source(s)...");
    }

    private bool CanRunSelectedBackup()
    {
        // && binds tighter than ||, so this reads as not running and (any row ticked or a row
        // highlighted).
        return !IsBackupRunning && BackupSources.Any(i => i.IsSelected) || !IsBackupRunning && SelectedBackupSource is not null;
    }

    private bool CanRunAnyBackup()
    {
        return !IsBackupRunning;
    }

    private async Task ApplyStoredConfigAsync(StoredAppConfig stored, CancellationToken cancellationToken)
    {
        // Rebuilds the table from scratch, so a folder that is no longer configured disappears
        // from the view.
        BackupSources.Clear();

        // A blank remote name falls back to a default, while a blank bucket leaves a placeholder
        // in each remote path and later makes the configuration invalid.
        var remote = string.IsNullOrWhiteSpace(stored.RemoteName) ? "RemoteVault" : stored.RemoteName.Trim();
        var bucket = (stored.BucketName ?? string.Empty).Trim();
        foreach (var pair in stored.BackupFolders ?? [])
        {
            // Pairs missing either side are skipped silently and do not count towards the source
            // total.
            if (string.IsNullOrWhiteSpace(pair.LocalPath) || string.IsNullOrWhiteSpace(pair.RemoteSubfolder))
            {
                continue;
            }

            // GetFullPath makes relative paths absolute against the current directory, so history
            // entries and progress events must carry the same absolute path, though letter case
            // may differ.
            var local = Path.GetFullPath(pair.LocalPath.Trim());
            // For example, remote "RemoteVault", bucket "photos" and subfolder " docs " give
            // "RemoteVault:photos/docs".
            var remotePath = string.IsNullOrWhiteSpace(bucket)
                ? $"{remote}:<bucket-missing>/{pair.RemoteSubfolder.Trim()}"
                : $"{remote}:{bucket}/{pair.RemoteSubfolder.Trim()}";
            BackupSources.Add(new BackupSourceStatusItem
            {
                LocalFolder = local,
                RemotePath = remotePath,
                Result = "Ready",
                FilesChanged = "-"
            });
        }

        // Ticking or unticking a row changes whether the selected-backup command may run, so each
        // row's IsSelected change refreshes it.
        foreach (var source in BackupSources)
        {
            source.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(BackupSourceStatusItem.IsSelected))
                {
                    BackupSelectedSourcesCommand.NotifyCanExecuteChanged();
                    OnPropertyChanged(nameof(CanTriggerSelectedBackup));
                }
            };
        }
        // Highlights the first row so a selected backup can start without ticking anything; this
        // is null when no pair was usable.
        SelectedBackupSource = BackupSources.FirstOrDefault();

        // Valid only with a bucket, at least one usable folder, an endpoint and both keys; an
        // invalid configuration still shows its rows.
        HasValidConfiguration = !string.IsNullOrWhiteSpace(bucket)
            && BackupSources.Count > 0
            && !string.IsNullOrWhiteSpace(stored.Endpoint)
            && !string.IsNullOrWhiteSpace(stored.AccessKey)
            && !string.IsNullOrWhiteSpace(stored.SecretKey);

        ConfigSummary = HasValidConfiguration
            ? $"{BackupSources.Count} protected folder(s), backed up to bucket {bucket}"
            : "Settings are incomplete. Finish them in Settings before running a backup.";
        StatusMessage = HasValidConfiguration
            ? "Protected folders"
            : "Settings are missing or incomplete. Please review Settings.";
        FooterMessage = HasValidConfiguration ? "Ready." : "Settings are incomplete.";
        // Clears the log before the summary so a rebuilt configuration starts a fresh log.
        ExecutionLog = string.Empty;
        AppendLog(ConfigSummary);
        AppendLog("Ready to run backups.");

        await ApplyPersistedBackupStateAsync(cancellationToken);
        // HasValidConfiguration and the row handlers may have changed command state, so every
        // command and derived property is refreshed after the history overlay.
        RunFullBackupNowCommand.NotifyCanExecuteChanged();
        BackupSelectedSourcesCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanTriggerFullBackup));
        OnPropertyChanged(nameof(CanTriggerSelectedBackup));
    }

    private async Task ApplyPersistedBackupStateAsync(CancellationToken cancellationToken)
    {
        var state = await _backupStateStore.LoadAsync(cancellationToken);
        // GroupBy keeps history order within each group, so Last() is the most recent entry per
        // path; paths that differ only in case share one entry.
        var latestByPath = state.History
            .GroupBy(e => e.LocalPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

        foreach (var source in BackupSources)
        {
            if (!latestByPath.TryGetValue(source.LocalFolder, out var historyEntry))
            {
                continue;
            }

            // A blank stored result keeps the row's current "Ready" text, but the changed count is
            // always taken from history.
            source.Result = string.IsNullOrWhiteSpace(historyEntry.Result) ? source.Result : historyEntry.Result;
            source.FilesChanged = historyEntry.Changed.ToString();
        }

        // The overall status line reports only the last run as a whole, independent of which
        // folders it covered.
        if (state.Status is not null)
        {
            FooterMessage = state.Status.Success
                ? $"Last backup completed successfully at {state.Status.Time}."
                : $"Last backup finished with issues at {state.Status.Time}.";
            AppendLog(FooterMessage);
        }
    }

    private void AppendLog(string line)
    {
        // The first line is written without a leading newline; a log holding only whitespace is
        // replaced rather than appended to.
        ExecutionLog = string.IsNullOrWhiteSpace(ExecutionLog) ? line : $"{ExecutionLog}{Environment.NewLine}{line}";
    }

    private async Task ExecuteBackupAsync(IReadOnlyList<string> selectedLocalPaths, string startMessage)
    {
        // Changing IsBackupRunning notifies the CanTrigger properties, but the commands still need
        // an explicit CanExecute refresh.
        IsBackupRunning = true;
        RunFullBackupNowCommand.NotifyCanExecuteChanged();
        BackupSelectedSourcesCommand.NotifyCanExecuteChanged();
        FooterMessage = startMessage;
        AppendLog(startMessage);

        // Case-insensitive matching mirrors the row lookup used for progress events, so a path
        // from a selected row always finds its row again.
        foreach (var source in BackupSources.Where(source => selectedLocalPaths.Count == 0 || selectedLocalPaths.Contains(source.LocalFolder, StringComparer.OrdinalIgnoreCase)))
        {
            source.Result = "Queued";
            source.FilesChanged = "-";
        }

        try
        {
            // Progress arrives through the callback while this call is pending; the returned
            // message summarises the whole run.
            var result = await _backupExecutionService.RunAsync(
                new BackupExecutionRequest
                {
                    ConfigPath = _localConfigService.ConfigPath,
                    SelectedLocalPaths = selectedLocalPaths
                },
                HandleProgressEvent);

            FooterMessage = result.Message;
            AppendLog(result.Message);
        }
        catch (Exception ex)
        {
            FooterMessage = $"Backup failed to start: {ex.Message}";
            AppendLog(FooterMessage);
        }
        finally
        {
            // Runs on success and on failure so the commands are always re-enabled.
            IsBackupRunning = false;
            RunFullBackupNowCommand.NotifyCanExecuteChanged();
            BackupSelectedSourcesCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The callback may be invoked off the UI thread, so collection rows and bound properties are
    /// changed only through DispatchToUi.
    /// </summary>
    private void HandleProgressEvent(BackupProgressEvent progressEvent)
    {
        DispatchToUi(() => ApplyProgressEvent(progressEvent));
    }

    private void ApplyProgressEvent(BackupProgressEvent progressEvent)
    {
        var payload = progressEvent.Payload;
        var localPath = (payload.LocalPath ?? string.Empty).Trim();
        // Events whose path matches no row still log their text and only skip the row update.
        var source = BackupSources.FirstOrDefault(s => string.Equals(s.LocalFolder, localPath, StringComparison.OrdinalIgnoreCase));

        switch (progressEvent.EventName)
        {
            case "start_entry":
                if (source is not null)
                {
                    source.Result = "Running";
                    // While the folder runs, the column shows the total file count; end_entry
                    // replaces it with the changed count.
                    source.FilesChanged = (payload.FilesTotal ?? 0).ToString();
                }

                AppendLog($"Starting backup of: {localPath} -> {payload.RemoteDest}");
                break;

            case "file":
                // Only scan-phase file events with a relative path are logged; every other file
                // event is dropped.
                if (string.Equals(payload.Phase, "scan", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(payload.RelPath))
                {
                    AppendLog($"Scanning: {payload.RelPath}");
                }

                break;

            case "rclone_stats":
                // Falls back in order from the payload message to the raw line to the event
                // message, logging at most one of them.
                if (!string.IsNullOrWhiteSpace(payload.Message))
                {
                    AppendLog(payload.Message);
                }
                else if (!string.IsNullOrWhiteSpace(payload.Line))
                {
                    AppendLog(payload.Line);
                }
                else if (!string.IsNullOrWhiteSpace(progressEvent.Message))
                {
                    AppendLog(progressEvent.Message);
                }

                break;


            case "end_entry":
                // A missing changed-file list counts as zero.
                var changed = payload.ChangedFiles?.Count ?? 0;
                if (source is not null)
                {
                    source.Result = string.IsNullOrWhiteSpace(payload.Result) ? "Completed" : payload.Result;
                    source.FilesChanged = changed.ToString();
                }

                AppendLog(string.IsNullOrWhiteSpace(payload.Message)
                    ? $"Finished: {localPath} ({payload.Result}, {changed} changed)"
                    : $"Finished: {localPath} ({payload.Result}, {changed} changed) - {payload.Message}");
                break;

            case "finished":
                // The payload flag wins over the event flag, and a run that reports neither counts
                // as failed.
                var success = payload.Ok ?? progressEvent.Ok ?? false;
                StatusMessage = success ? "Protected folders" : "Backup finished with issues";
                AppendLog(success ? "Backup completed successfully." : "Backup completed with errors.");
                break;

            case "completed":
                AppendLog((progressEvent.Ok ?? false) ? "Worker completed successfully." : "Worker reported a failed backup run.");
                break;

            case "fatal":
                StatusMessage = "Backup failed";
                if (!string.IsNullOrWhiteSpace(progressEvent.Message))
                {
                    AppendLog(progressEvent.Message);
                }

                // Event names not listed here are ignored without logging.
                break;
        }
    }

    private void DispatchToUi(Action action)
    {
        if (_uiContext is null)
        {
            action();
            return;
        }

        // Post queues the action asynchronously, so several progress updates may be applied after
        // the caller has moved on.
        _uiContext.Post(_ => action(), null);
    }
}
