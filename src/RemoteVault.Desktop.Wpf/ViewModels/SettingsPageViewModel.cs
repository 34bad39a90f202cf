/*
 * Backs a WPF settings page: it holds the storage connection, the backup folder list, database
 * options and three backup schedules as bindable properties, fills them from the stored
 * configuration and writes them back. The constructor seeds every option list before choosing
 * defaults, and LoadAsync then overwrites those defaults with stored values once per instance.
 * SaveToDiskAsync writes a whole new configuration, while SaveDatabaseFeaturePreferenceAsync
 * replaces only the database part of the stored one. Both saves then ask the scheduling service to
 * sync against the file. An edit-mode flag locks the form, and the version cleanup preview and run
 * are gated by a separate running flag.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RemoteVault.Core.Services;

namespace RemoteVault.Desktop.WPF.ViewModels;

public partial class SettingsPageViewModel : ObservableObject
{
    /// <summary>
    /// The keep-count range comes from the cleanup service's own constants, so the text box bounds
    /// and TryGetCleanupKeep always match what that service accepts.
    /// </summary>
    private const int MinimumKeepDefault = NativeVersionCleanupService.MinimumKeep;
    private const int MaximumKeepDefault = NativeVersionCleanupService.MaximumKeep;

    private readonly IAppConfigStore _localConfigService;
    private readonly IProviderCatalog _providerCatalog;
    private readonly IBackupSchedulingService _backupSchedulingService;
    private readonly IBackupStateStore _backupStateStore;
    private readonly IVersionCleanupService _versionCleanupService;
    private readonly AppLaunchOptions _launchOptions;
    /// <summary>
    /// Read once here and used only to pick the welcome message in ApplyEditModeState;
    /// CanRunCleanup asks the config store again on every read instead of using this value.
    /// </summary>
    private readonly bool _hasUsableConfiguration;

    public SettingsPageViewModel(
        IAppConfigStore localConfigService,
        IProviderCatalog providerCatalog,
        IBackupSchedulingService backupSchedulingService,
        IBackupStateStore backupStateStore,
        IVersionCleanupService versionCleanupService,
        AppLaunchOptions launchOptions)
    {
        _localConfigService = localConfigService;
        _providerCatalog = providerCatalog;
        _backupSchedulingService = backupSchedulingService;
        _backupStateStore = backupStateStore;
        _versionCleanupService = versionCleanupService;
        _launchOptions = launchOptions;
        _hasUsableConfiguration = localConfigService.HasUsableConfigurationFile();

        // Seeding has to come before the selections below because each default is picked from
        // these freshly filled collections; SeedProviders in particular must precede
        // SelectedProvider, whose change handler fills EndpointOptions.
        SeedProviders();
        SeedScheduleFrequencies();
        SeedDatabaseScheduleFrequencies();
        SeedDatabaseDiffScheduleFrequencies();
        SeedWeekdays();
        SeedMonthDays();

        SelectedProvider = ProviderOptions.FirstOrDefault();
        // Every seeded frequency list contains the "daily" id, so each of these three lookups
        // finds the Daily entry.
        SelectedFileBackupFrequency = ScheduleFrequencyOptions.FirstOrDefault(o => o.Id == "daily");
        SelectedDatabaseFullBackupFrequency = DatabaseScheduleFrequencyOptions.FirstOrDefault(o => o.Id == "daily");
        SelectedDatabaseDiffBackupFrequency = DatabaseDiffScheduleFrequencyOptions.FirstOrDefault(o => o.Id == "daily");
        SelectedDatabaseFullBackupWeekday = WeekdayOptions.FirstOrDefault();
        SelectedDatabaseDiffBackupWeekday = WeekdayOptions.FirstOrDefault();
        SelectedDatabaseFullBackupMonthDay = MonthDayOptions.FirstOrDefault();
        SelectedDatabaseDiffBackupMonthDay = MonthDayOptions.FirstOrDefault();
        // Placeholder bucket for a first setup; ApplyStoredConfig replaces it when a stored
        // configuration exists.
        BucketName = "backup-remote";

        // The form opens unlocked when the app was launched in config mode or when no usable
        // configuration file exists yet, as on a first run; otherwise it stays locked until
        // UnlockEditing.
        IsEditMode = launchOptions.IsConfigMode || !_hasUsableConfiguration;
        ConfigFilePath = localConfigService.ConfigPath;
        // The generated IsEditMode setter only calls OnIsEditModeChanged when the value actually
        // changes, so when IsEditMode stays false this explicit call is what sets the message and
        // opacity.
        ApplyEditModeState();
    }

    public ObservableCollection<ProviderOption> ProviderOptions { get; } = new();

    /// <summary>
    /// Rebuilt from the selected provider's endpoints each time the provider changes, so it only
    /// ever holds one provider's entries.
    /// </summary>
    public ObservableCollection<EndpointOption> EndpointOptions { get; } = new();

    /// <summary>
    /// Edited in memory only; changes reach disk through SaveToDiskAsync, while
    /// SaveDatabaseFeaturePreferenceAsync keeps the stored folder list instead.
    /// </summary>
    public ObservableCollection<BackupFolderItem> BackupFolders { get; } = new();

    /// <summary>
    /// Ids are either "daily" or an hour count written as text; BuildSchedule turns a numeric id
    /// into IntervalHours and ResolveScheduleOptionId turns it back.
    /// </summary>
    public ObservableCollection<ScheduleFrequencyOption> ScheduleFrequencyOptions { get; } = new();

    public ObservableCollection<ScheduleFrequencyOption> DatabaseScheduleFrequencyOptions { get; } = new();

    /// <summary>
    /// The differential list offers hourly steps ("1" to "8") besides Daily, while the full
    /// database list offers daily, weekly and monthly ids.
    /// </summary>
    public ObservableCollection<ScheduleFrequencyOption> DatabaseDiffScheduleFrequencyOptions { get; } = new();

    public ObservableCollection<WeekdayOption> WeekdayOptions { get; } = new();

    /// <summary>
    /// Holds one entry for each day from 1 to 31, which ResolveMonthDay depends on to always find a
    /// match.
    /// </summary>
    public ObservableCollection<MonthDayOption> MonthDayOptions { get; } = new();

    [ObservableProperty]
    private ProviderOption? _selectedProvider;

    [ObservableProperty]
    private EndpointOption? _selectedEndpoint;

    [ObservableProperty]
    private BackupFolderItem? _selectedBackupFolder;

    [ObservableProperty]
    private string _statusConfiguration = "Not set up yet";

    [ObservableProperty]
    private string _statusBackup = "None yet";

    [ObservableProperty]
    private string _bucketName = string.Empty;

    [ObservableProperty]
    private string _accessKey = string.Empty;

    /// <summary>
    /// Both credentials are trimmed before they are written into StoredAppConfig by
    /// SaveToDiskAsync.
    /// </summary>
    [ObservableProperty]
    private string _secretKey = string.Empty;

    [ObservableProperty]
    private bool _enableDatabaseBackups;

    [ObservableProperty]
    private bool _enableDatabaseRestore;

    [ObservableProperty]
    private string _databaseBackupRootPath = string.Empty;

    [ObservableProperty]
    private string _mysqldumpPath = string.Empty;

    [ObservableProperty]
    private string _pgDumpPath = string.Empty;

    [ObservableProperty]
    private string _sqlcmdPath = string.Empty;

    [ObservableProperty]
    private bool _enableFileBackupSchedule;

    [ObservableProperty]
    private ScheduleFrequencyOption? _selectedFileBackupFrequency;

    /// <summary>
    /// Stored verbatim as DailyTime; nothing in this class parses or checks the time format.
    /// </summary>
    [ObservableProperty]
    private string _fileBackupDailyTimeText = "02:00";

    [ObservableProperty]
    private bool _enableDatabaseFullBackupSchedule;

    [ObservableProperty]
    private ScheduleFrequencyOption? _selectedDatabaseFullBackupFrequency;

    [ObservableProperty]
    private string _databaseFullBackupTimeText = "02:00";

    [ObservableProperty]
    private WeekdayOption? _selectedDatabaseFullBackupWeekday;

    [ObservableProperty]
    private MonthDayOption? _selectedDatabaseFullBackupMonthDay;

    [ObservableProperty]
    private bool _enableDatabaseDiffBackupSchedule;

    [ObservableProperty]
    private ScheduleFrequencyOption? _selectedDatabaseDiffBackupFrequency;

    [ObservableProperty]
    private string _databaseDiffBackupTimeText = "02:00";

    [ObservableProperty]
    private WeekdayOption? _selectedDatabaseDiffBackupWeekday;

    [ObservableProperty]
    private MonthDayOption? _selectedDatabaseDiffBackupMonthDay;

    [ObservableProperty]
    private string _excludePatterns = "*.tmp; *.log; cache/; node_modules/";

    [ObservableProperty]
    private string _footerStatus = "Loading...";

    [ObservableProperty]
    private string _connectionCardTitle = "Remote Connection Settings (S3/Remote)";

    [ObservableProperty]
    private string _endpointLabel = "Service Endpoint";

    [ObservableProperty]
    private string _bucketLabel = "Bucket Name";

    [ObservableProperty]
    private string _accessLabel = "Access Key ID";

    [ObservableProperty]
    private string _secretLabel = "Secret Access Key";

    [ObservableProperty]
    private string _cleanupKeepText = MinimumKeepDefault.ToString();

    [ObservableProperty]
    private string _cleanupStatus = string.Empty;

    [ObservableProperty]
    private bool _isCleanupRunning;

    [ObservableProperty]
    private string _configFilePath = string.Empty;

    [ObservableProperty]
    private bool _isEditMode;

    [ObservableProperty]
    private string _editModeMessage = string.Empty;

    [ObservableProperty]
    private double _editSectionOpacity = 1.0;

    [ObservableProperty]
    private bool _isLoaded;

    /// <summary>
    /// The computed properties below have no backing field, so the partial change handlers raise
    /// their notifications by name; a new dependent property needs its own OnPropertyChanged call
    /// in the matching handler.
    /// </summary>
    public Visibility EditButtonVisibility =>
        IsEditMode ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// These three flags all mirror EnableDatabaseBackups and are refreshed together in
    /// OnEnableDatabaseBackupsChanged.
    /// </summary>
    public bool IsDatabaseRestoreAvailable => EnableDatabaseBackups;

    public bool IsDatabaseBackupPathAvailable => EnableDatabaseBackups;

    public bool IsDatabaseScheduleAvailable => EnableDatabaseBackups;

    /// <summary>
    /// A null selection yields false, because string.Equals with a null first argument and a
    /// non-null second is false.
    /// </summary>
    public bool IsFileBackupDailySchedule => string.Equals(SelectedFileBackupFrequency?.Id, "daily", StringComparison.OrdinalIgnoreCase);

    public bool IsDatabaseFullBackupWeeklySchedule => string.Equals(SelectedDatabaseFullBackupFrequency?.Id, "weekly", StringComparison.OrdinalIgnoreCase);

    public bool IsDatabaseFullBackupMonthlySchedule => string.Equals(SelectedDatabaseFullBackupFrequency?.Id, "monthly", StringComparison.OrdinalIgnoreCase);

    public bool IsDatabaseDiffBackupWeeklySchedule => string.Equals(SelectedDatabaseDiffBackupFrequency?.Id, "weekly", StringComparison.OrdinalIgnoreCase);

    public bool IsDatabaseDiffBackupMonthlySchedule => string.Equals(SelectedDatabaseDiffBackupFrequency?.Id, "monthly", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The weekday picker shows only for a weekly schedule and the month-day picker only for a
    /// monthly one; each is collapsed otherwise.
    /// </summary>
    public Visibility DatabaseFullBackupWeekdayVisibility => IsDatabaseFullBackupWeeklySchedule ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DatabaseFullBackupMonthDayVisibility => IsDatabaseFullBackupMonthlySchedule ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DatabaseDiffBackupWeekdayVisibility => IsDatabaseDiffBackupWeeklySchedule ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DatabaseDiffBackupMonthDayVisibility => IsDatabaseDiffBackupMonthlySchedule ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Exposes the bounds so the view and the validation message use the same numbers.
    /// </summary>
    public int CleanupMinimumKeep => MinimumKeepDefault;

    public int CleanupMaximumKeep => MaximumKeepDefault;

    /// <summary>
    /// Cleanup changes the remote bucket, so it is only offered in edit mode, with a usable
    /// configuration, and never while a cleanup is already running.
    /// </summary>
    public bool CanRunCleanup => IsEditMode && !IsCleanupRunning && _localConfigService.HasUsableConfigurationFile();

    /// <summary>
    /// Validates the keep-count entry: a whole number of versions to keep, at least 5 and at most 100.
    /// </summary>
    public bool TryGetCleanupKeep(out int keep)
    {
        // Whitespace is trimmed first, so " 12 " parses as 12 and a null entry parses as empty
        // text and fails. A parsed number outside the range still leaves keep holding that number,
        // so callers must act on the return value alone.
        if (int.TryParse((CleanupKeepText ?? string.Empty).Trim(), out keep)
            && keep >= CleanupMinimumKeep
            && keep <= CleanupMaximumKeep)
        {
            return true;
        }

        // Validation feedback goes to CleanupStatus rather than FooterStatus, next to the cleanup
        // controls.
        CleanupStatus = $"Enter a number of versions to keep between {CleanupMinimumKeep} and {CleanupMaximumKeep}.";
        return false;
    }

    /// <summary>Read-only dry run, so the user sees the exact outcome before agreeing to a delete.</summary>
    public async Task<VersionCleanupResult> PreviewCleanupAsync(int keep, CancellationToken cancellationToken = default)
    {
        // Setting the flag before the await drops CanRunCleanup at once, so the cleanup action
        // cannot be started again while this one runs; the finally block resets it even when the
        // service throws or the token is cancelled.
        IsCleanupRunning = true;
        CleanupStatus = "Checking how many old versions can be removed...";
        try
        {
            // Task.Run moves the service call off the calling thread and unwraps its task; when
            // called from the UI thread the await resumes there, so CleanupStatus is set on it. A
            // token cancelled before the task starts makes the await throw instead of returning a
            // result.
            var result = await Task.Run(() => _versionCleanupService.PreviewAsync(ConfigFilePath, keep, cancellationToken: cancellationToken), cancellationToken);
            CleanupStatus = result.Message;
            return result;
        }
        finally
        {
            IsCleanupRunning = false;
        }
    }

    public async Task<VersionCleanupResult> RunCleanupAsync(int keep, CancellationToken cancellationToken = default)
    {
        // Same running-flag pattern as the preview, so preview and delete cannot overlap.
        IsCleanupRunning = true;
        CleanupStatus = "Deleting old versions...";
        try
        {
            var result = await Task.Run(() => _versionCleanupService.RunAsync(ConfigFilePath, keep, cancellationToken: cancellationToken), cancellationToken);
            // Only a successful run reports freed space; for example 1,572,864 bytes freed appends
            // " Freed 1.5 MB." to the service message.
            CleanupStatus = result.IsSuccess
                ? result.Message + " Freed " + FormatSize(result.BytesFreed) + "."
                : result.Message;
            return result;
        }
        finally
        {
            IsCleanupRunning = false;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. Negative input is
    /// clamped to 0, giving "0 bytes". For example 512 gives "512 bytes", 1536 gives "1.5 KB", and
    /// 1,048,576 gives "1 MB".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        string[] units = { "bytes", "KB", "MB", "GB", "TB" };
        double value = Math.Max(0, bytes);
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        // Plain bytes are whole numbers; larger units keep at most one decimal, dropped when zero,
        // and the decimal mark follows the current culture.
        return index == 0 ? $"{value:0} {units[index]}" : $"{value:0.#} {units[index]}";
    }

    /// <summary>
    /// Only flips IsEditMode; OnIsEditModeChanged then updates the message, opacity, Edit button
    /// and cleanup availability.
    /// </summary>
    [RelayCommand]
    private void UnlockEditing()
    {
        IsEditMode = true;
        FooterStatus = "Editing is on. Changes take effect when you save.";
    }

    private void ApplyEditModeState()
    {
        // Three cases: locked; editing with no usable configuration at construction time, which
        // gets the welcome text; and editing an existing setup.
        EditModeMessage = !IsEditMode
            ? "Settings are locked so nothing changes by accident."
            : !_hasUsableConfiguration
                ? "Welcome. Enter your storage details and the folders to protect, then save."
                : "Editing is on. Changes take effect when you save.";
        EditSectionOpacity = IsEditMode ? 1.0 : 0.55;
        // These two properties are computed from IsEditMode, so their bindings only refresh
        // through these explicit notifications.
        OnPropertyChanged(nameof(EditButtonVisibility));
        OnPropertyChanged(nameof(CanRunCleanup));
    }

    /// <summary>
    /// Empty while database backups are off, so an invalid folder never blocks saving when the
    /// feature is unused; otherwise the rules' message, or empty when they return null.
    /// </summary>
    public string DatabaseBackupRootProblem
    {
        get
        {
            if (!EnableDatabaseBackups)
            {
                return string.Empty;
            }

            return DatabaseBackupFolderRules.GetProblem(DatabaseBackupRootPath) ?? string.Empty;
        }
    }

    public Visibility DatabaseBackupRootProblemVisibility =>
        string.IsNullOrEmpty(DatabaseBackupRootProblem) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Refreshes the folder problem first, because turning the feature on can expose a problem that
    /// was hidden. Turning it off also switches off restore and both database schedules, and the
    /// three availability flags are raised in both cases.
    /// </summary>
    partial void OnEnableDatabaseBackupsChanged(bool value)
    {
        NotifyDatabaseBackupRootProblem();
        if (!value)
        {
            if (EnableDatabaseRestore)
            {
                EnableDatabaseRestore = false;
            }

            if (EnableDatabaseFullBackupSchedule)
            {
                EnableDatabaseFullBackupSchedule = false;
            }

            if (EnableDatabaseDiffBackupSchedule)
            {
                EnableDatabaseDiffBackupSchedule = false;
            }
        }

        OnPropertyChanged(nameof(IsDatabaseRestoreAvailable));
        OnPropertyChanged(nameof(IsDatabaseBackupPathAvailable));
        OnPropertyChanged(nameof(IsDatabaseScheduleAvailable));
    }

    /// <summary>
    /// A typed path is checked again on every change, so the problem text follows the text box
    /// live.
    /// </summary>
    partial void OnDatabaseBackupRootPathChanged(string value) => NotifyDatabaseBackupRootProblem();

    private void NotifyDatabaseBackupRootProblem()
    {
        OnPropertyChanged(nameof(DatabaseBackupRootProblem));
        OnPropertyChanged(nameof(DatabaseBackupRootProblemVisibility));
    }

    partial void OnSelectedFileBackupFrequencyChanged(ScheduleFrequencyOption? value)
    {
        OnPropertyChanged(nameof(IsFileBackupDailySchedule));
    }

    partial void OnSelectedDatabaseFullBackupFrequencyChanged(ScheduleFrequencyOption? value)
    {
        OnPropertyChanged(nameof(IsDatabaseFullBackupWeeklySchedule));
        OnPropertyChanged(nameof(IsDatabaseFullBackupMonthlySchedule));
        OnPropertyChanged(nameof(DatabaseFullBackupWeekdayVisibility));
        OnPropertyChanged(nameof(DatabaseFullBackupMonthDayVisibility));
    }

    partial void OnSelectedDatabaseDiffBackupFrequencyChanged(ScheduleFrequencyOption? value)
    {
        OnPropertyChanged(nameof(IsDatabaseDiffBackupWeeklySchedule));
        OnPropertyChanged(nameof(IsDatabaseDiffBackupMonthlySchedule));
        OnPropertyChanged(nameof(DatabaseDiffBackupWeekdayVisibility));
        OnPropertyChanged(nameof(DatabaseDiffBackupMonthDayVisibility));
    }

    /// <summary>
    /// The endpoint list is cleared before the null check, so clearing the provider leaves no
    /// endpoints while the labels keep their last wording. The first endpoint becomes the
    /// selection, which ApplyStoredConfig then replaces with the stored endpoint when it finds one.
    /// </summary>
    partial void OnSelectedProviderChanged(ProviderOption? value)
    {
        EndpointOptions.Clear();
        if (value is null)
        {
            return;
        }

        // Copy the whole label set from the provider catalog, not just the endpoint list,
        // so no wording from a previously selected provider stays on screen.
        ConnectionCardTitle = value.ConnectionTitle;
        EndpointLabel = value.EndpointLabel;
        BucketLabel = value.BucketLabel;
        AccessLabel = value.AccessLabel;
        SecretLabel = value.SecretLabel;
        foreach (var endpoint in value.Endpoints)
        {
            EndpointOptions.Add(endpoint);
        }

        SelectedEndpoint = EndpointOptions.FirstOrDefault();
    }

    /// <summary>
    /// RemoveSelectedFolderCommand's CanExecute reads the selection, so it must be re-queried on
    /// every selection change.
    /// </summary>
    partial void OnSelectedBackupFolderChanged(BackupFolderItem? value)
    {
        RemoveSelectedFolderCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// CanRunCleanup is computed, so it needs this manual notification whenever a cleanup starts or
    /// finishes.
    /// </summary>
    partial void OnIsCleanupRunningChanged(bool value) => OnPropertyChanged(nameof(CanRunCleanup));

    partial void OnIsEditModeChanged(bool value)
    {
        ApplyEditModeState();
    }

    /// <summary>
    /// Adds a placeholder entry numbered from the current count; with two folders already listed it
    /// adds C:\Data\Source3 with remote subfolder source3. Unlike AddFolderFromSelection, it does
    /// not look for an existing entry.
    /// </summary>
    [RelayCommand]
    private void AddFolder()
    {
        var index = BackupFolders.Count + 1;
        var item = new BackupFolderItem
        {
            LocalPath = $"C:\\Data\\Source{index}",
            RemoteSubfolder = $"source{index}"
        };

        BackupFolders.Add(item);
        SelectedBackupFolder = item;
        FooterStatus = "Folder added. Save to apply.";
    }

    /// <summary>
    /// Adds a folder chosen in a picker, using its last path segment as the remote subfolder. Blank
    /// input does nothing, and an already listed path is only selected again.
    /// </summary>
    public void AddFolderFromSelection(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        var normalizedPath = folderPath.Trim();
        // Trailing separators are stripped first so "D:\Photos\" yields "Photos"; a drive root
        // such as "D:\" trims to "D:", for which GetFileName returns an empty name.
        var folderName = Path.GetFileName(normalizedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(folderName))
        {
            folderName = "root";
        }

        // The match is case-insensitive but textual, so "D:\Photos" and "D:\Photos\" count as
        // different entries.
        var existing = BackupFolders.FirstOrDefault(i =>
            string.Equals(i.LocalPath, normalizedPath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            SelectedBackupFolder = existing;
            FooterStatus = $"Folder already exists: {normalizedPath}";
            return;
        }

        var item = new BackupFolderItem
        {
            LocalPath = normalizedPath,
            RemoteSubfolder = folderName
        };

        BackupFolders.Add(item);
        SelectedBackupFolder = item;
        FooterStatus = $"Added folder '{normalizedPath}' with remote subfolder '{folderName}'.";
    }

    /// <summary>
    /// After removal the first remaining folder is selected, or null when the list is empty, which
    /// disables this command through OnSelectedBackupFolderChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveFolder))]
    private void RemoveSelectedFolder()
    {
        if (SelectedBackupFolder is null)
        {
            return;
        }

        BackupFolders.Remove(SelectedBackupFolder);
        SelectedBackupFolder = BackupFolders.FirstOrDefault();
        FooterStatus = "Folder removed. Save to apply.";
    }

    private bool CanRemoveFolder() => SelectedBackupFolder is not null;

    /// <summary>
    /// Only writes the selected provider and endpoint names to the footer; this command makes no
    /// connection itself.
    /// </summary>
    [RelayCommand]
    private void TestConnection()
    {
        FooterStatus = $"Connection test target: {SelectedProvider?.DisplayName ?? "Unknown"} / {SelectedEndpoint?.DisplayName ?? "No endpoint"}";
    }

    /// <summary>
    /// Writes nothing to disk; saving goes through SaveToDiskAsync, which the page awaits.
    /// </summary>
    [RelayCommand]
    private void SaveConfiguration()
    {
        FooterStatus = "Use the asynchronous save flow from the Settings page.";
    }

    /// <summary>
    /// Catalog order is kept, so the catalog's first provider becomes the default selection in the
    /// constructor.
    /// </summary>
    private void SeedProviders()
    {
        ProviderOptions.Clear();
        foreach (var item in _providerCatalog.GetProviders())
        {
            ProviderOptions.Add(item);
        }
    }

    /// <summary>
    /// File schedules offer Daily or a fixed interval; the numeric ids are the interval hours
    /// BuildSchedule stores.
    /// </summary>
    private void SeedScheduleFrequencies()
    {
        ScheduleFrequencyOptions.Clear();
        ScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("daily", "Daily"));
        ScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("2", "Every 2 hours"));
        ScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("4", "Every 4 hours"));
        ScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("6", "Every 6 hours"));
        ScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("12", "Every 12 hours"));
        ScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("24", "Every 24 hours"));
    }

    private void SeedDatabaseScheduleFrequencies()
    {
        DatabaseScheduleFrequencyOptions.Clear();
        DatabaseScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("daily", "Daily"));
        DatabaseScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("weekly", "Weekly"));
        DatabaseScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("monthly", "Monthly"));
    }

    private void SeedDatabaseDiffScheduleFrequencies()
    {
        DatabaseDiffScheduleFrequencyOptions.Clear();
        DatabaseDiffScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("daily", "Daily"));
        DatabaseDiffScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("1", "Hourly"));
        DatabaseDiffScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("2", "Every 2 hours"));
        DatabaseDiffScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("4", "Every 4 hours"));
        DatabaseDiffScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("6", "Every 6 hours"));
        DatabaseDiffScheduleFrequencyOptions.Add(new ScheduleFrequencyOption("8", "Every 8 hours"));
    }

    /// <summary>
    /// Ids are lowercase because ResolveWeekday lowercases stored values before comparing them with
    /// ==.
    /// </summary>
    private void SeedWeekdays()
    {
        WeekdayOptions.Clear();
        var weekdays = new[]
        {
            ("monday", "Monday"),
            ("tuesday", "Tuesday"),
            ("wednesday", "Wednesday"),
            ("thursday", "Thursday"),
            ("friday", "Friday"),
            ("saturday", "Saturday"),
            ("sunday", "Sunday")
        };

        foreach (var (id, display) in weekdays)
        {
            WeekdayOptions.Add(new WeekdayOption(id, display));
        }
    }

    /// <summary>
    /// Fills days 1 to 31 with no month-length check.
    /// </summary>
    private void SeedMonthDays()
    {
        MonthDayOptions.Clear();
        for (var day = 1; day <= 31; day++)
        {
            MonthDayOptions.Add(new MonthDayOption(day));
        }
    }

    /// <summary>
    /// Applies the stored configuration over the constructor defaults, then summarises the last
    /// backup, for example "&lt;time&gt; (Failed)". Calls after a completed load return at once; if
    /// either load throws, IsLoaded stays false and a later call tries again.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (IsLoaded)
        {
            return;
        }

        var localConfig = await _localConfigService.LoadAsync(cancellationToken);
        // A null result means no configuration exists, and the footer hint then depends on whether
        // the form is already unlocked.
        if (localConfig is not null)
        {
            ApplyStoredConfig(localConfig);
            StatusConfiguration = "Set up";
            FooterStatus = "Settings loaded.";
        }
        else
        {
            FooterStatus = IsEditMode
                ? "Fill in the fields above, then save."
                : "Select Edit settings to make changes.";
            StatusConfiguration = "Not set up yet";
        }

        // The returned state is dereferenced directly, so the store has to return an object even
        // when no backup has run; only Status may be null.
        var backupState = await _backupStateStore.LoadAsync(cancellationToken);
        if (backupState.Status is not null && !string.IsNullOrWhiteSpace(backupState.Status.Time))
        {
            var label = backupState.Status.Success ? "Success" : "Failed";
            StatusBackup = backupState.Status.Time + " (" + label + ")";
        }
        else
        {
            StatusBackup = "None yet";
        }

        IsLoaded = true;
    }

    /// <summary>
    /// Runs its checks in a fixed order and stops at the first failure with a footer message. It
    /// then builds a complete configuration from the form, saves it and syncs the scheduler.
    /// </summary>
    public async Task SaveToDiskAsync(CancellationToken cancellationToken = default)
    {
        if (!IsEditMode)
        {
            FooterStatus = "Select Edit settings before saving.";
            return;
        }

        if (SelectedProvider is null)
        {
            FooterStatus = "Select a provider before saving.";
            return;
        }

        // Values are tested after whitespace only, so "  " counts as missing; the endpoint is
        // checked through its Value, not just its selection.
        if (string.IsNullOrWhiteSpace(BucketName) ||
            string.IsNullOrWhiteSpace(AccessKey) ||
            string.IsNullOrWhiteSpace(SecretKey) ||
            string.IsNullOrWhiteSpace(SelectedEndpoint?.Value))
        {
            FooterStatus = "Provider, endpoint, bucket, access key, and secret key are required.";
            return;
        }

        if (BackupFolders.Count == 0)
        {
            FooterStatus = "Add at least one folder before saving.";
            return;
        }

        // Uses the same rule as the visible warning, so a message shown next to the folder also
        // blocks the save.
        if (!string.IsNullOrEmpty(DatabaseBackupRootProblem))
        {
            FooterStatus = $"Not saved. {DatabaseBackupRootProblem}";
            return;
        }

        // Created is rewritten with the current local time in round-trip "O" format on every save.
        // Database schedules are stored as disabled whenever database backups are off, whatever
        // their own toggles say. Folders with a blank local path or remote subfolder are dropped
        // without a message.
        var config = new StoredAppConfig
        {
            AppName = "RemoteVault",
            Version = "ModernWPF",
            Created = DateTime.Now.ToString("O"),
            Provider = SelectedProvider.Id,
            RemoteName = "RemoteVault",
            BucketName = BucketName.Trim(),
            Endpoint = (SelectedEndpoint?.Value ?? string.Empty).Trim(),
            AccessKey = AccessKey.Trim(),
            SecretKey = SecretKey.Trim(),
            EnableDatabaseBackups = EnableDatabaseBackups,
            EnableDatabaseRestore = EnableDatabaseRestore,
            DatabaseBackupRootPath = DatabaseBackupRootPath.Trim(),
            MysqldumpPath = MysqldumpPath.Trim(),
            PgDumpPath = PgDumpPath.Trim(),
            SqlcmdPath = SqlcmdPath.Trim(),
            FileBackupSchedule = BuildSchedule(
                EnableFileBackupSchedule,
                SelectedFileBackupFrequency,
                FileBackupDailyTimeText),
            DatabaseBackupSchedule = BuildLegacyDatabaseSchedule(),
            DatabaseFullBackupSchedule = BuildDatabaseSchedule(
                EnableDatabaseFullBackupSchedule && EnableDatabaseBackups,
                SelectedDatabaseFullBackupFrequency,
                DatabaseFullBackupTimeText,
                SelectedDatabaseFullBackupWeekday,
                SelectedDatabaseFullBackupMonthDay,
                backupType: "full"),
            DatabaseDiffBackupSchedule = BuildDatabaseSchedule(
                EnableDatabaseDiffBackupSchedule && EnableDatabaseBackups,
                SelectedDatabaseDiffBackupFrequency,
                DatabaseDiffBackupTimeText,
                SelectedDatabaseDiffBackupWeekday,
                SelectedDatabaseDiffBackupMonthDay,
                backupType: "diff"),
            BackupFolders = BackupFolders
                .Where(f => !string.IsNullOrWhiteSpace(f.LocalPath) && !string.IsNullOrWhiteSpace(f.RemoteSubfolder))
                .Select(f => new StoredBackupFolder
                {
                    LocalPath = f.LocalPath.Trim(),
                    RemoteSubfolder = f.RemoteSubfolder.Trim()
                })
                .ToList(),
            ExcludePatterns = ParseExcludePatterns()
        };

        // The configuration is saved before the sync, so the scheduling service works from the
        // file just written, at the ConfigFilePath read at construction.
        await _localConfigService.SaveAsync(config, cancellationToken);
        var syncResult = await _backupSchedulingService.SyncAsync(config, ConfigFilePath, cancellationToken);
        StatusConfiguration = "Saved";
        // A first save can create the usable configuration file, so CanRunCleanup is re-evaluated
        // now.
        OnPropertyChanged(nameof(CanRunCleanup));
        // A failed sync does not undo the save; the footer says the settings were saved and adds
        // the sync service's message.
        FooterStatus = syncResult.IsSuccess
            ? "Settings saved. " + syncResult.Message
            : "Settings saved, but " + syncResult.Message;
    }

    /// <summary>
    /// Persists the database feature settings (toggles, tool paths and database schedules) and keeps
    /// the rest of the stored configuration as it is.
    /// Unlike <see cref="SaveToDiskAsync"/>, this does not require edit mode.
    /// </summary>
    public async Task SaveDatabaseFeaturePreferenceAsync(CancellationToken cancellationToken = default)
    {
        // DatabaseBackupRootProblem is never null, so a length check is enough here.
        if (DatabaseBackupRootProblem.Length > 0)
        {
            FooterStatus = $"Not saved. {DatabaseBackupRootProblem}";
            return;
        }

        // With no stored configuration, a new one holds only the database fields and everything
        // else keeps StoredAppConfig's defaults. Otherwise every other field is copied from the
        // stored configuration and only the database toggles, paths and schedules come from the
        // form.
        var stored = await _localConfigService.LoadAsync(cancellationToken);
        var config = stored is null
            ? new StoredAppConfig
            {
                EnableDatabaseBackups = EnableDatabaseBackups,
                EnableDatabaseRestore = EnableDatabaseRestore,
                DatabaseBackupRootPath = DatabaseBackupRootPath.Trim(),
                MysqldumpPath = MysqldumpPath.Trim(),
                PgDumpPath = PgDumpPath.Trim(),
                SqlcmdPath = SqlcmdPath.Trim(),
                DatabaseBackupSchedule = BuildLegacyDatabaseSchedule(),
                DatabaseFullBackupSchedule = BuildDatabaseSchedule(EnableDatabaseFullBackupSchedule && EnableDatabaseBackups, SelectedDatabaseFullBackupFrequency, DatabaseFullBackupTimeText, SelectedDatabaseFullBackupWeekday, SelectedDatabaseFullBackupMonthDay, backupType: "full"),
                DatabaseDiffBackupSchedule = BuildDatabaseSchedule(EnableDatabaseDiffBackupSchedule && EnableDatabaseBackups, SelectedDatabaseDiffBackupFrequency, DatabaseDiffBackupTimeText, SelectedDatabaseDiffBackupWeekday, SelectedDatabaseDiffBackupMonthDay, backupType: "diff")
            }
            : new StoredAppConfig
            {
                AppName = stored.AppName,
                Version = stored.Version,
                Created = stored.Created,
                Provider = stored.Provider,
                RemoteName = stored.RemoteName,
                BucketName = stored.BucketName,
                Endpoint = stored.Endpoint,
                AccessKey = stored.AccessKey,
                SecretKey = stored.SecretKey,
                EnableDatabaseBackups = EnableDatabaseBackups,
                EnableDatabaseRestore = EnableDatabaseRestore,
                DatabaseBackupRootPath = DatabaseBackupRootPath.Trim(),
                MysqldumpPath = MysqldumpPath.Trim(),
                PgDumpPath = PgDumpPath.Trim(),
                SqlcmdPath = SqlcmdPath.Trim(),
                FileBackupSchedule = stored.FileBackupSchedule,
                DatabaseBackupSchedule = BuildLegacyDatabaseSchedule(),
                DatabaseFullBackupSchedule = BuildDatabaseSchedule(
                    EnableDatabaseFullBackupSchedule && EnableDatabaseBackups,
                    SelectedDatabaseFullBackupFrequency,
                    DatabaseFullBackupTimeText,
                    SelectedDatabaseFullBackupWeekday,
                    SelectedDatabaseFullBackupMonthDay,
                    backupType: "full"),
                DatabaseDiffBackupSchedule = BuildDatabaseSchedule(
                    EnableDatabaseDiffBackupSchedule && EnableDatabaseBackups,
                    SelectedDatabaseDiffBackupFrequency,
                    DatabaseDiffBackupTimeText,
                    SelectedDatabaseDiffBackupWeekday,
                    SelectedDatabaseDiffBackupMonthDay,
                    backupType: "diff"),
                BackupFolders = stored.BackupFolders,
                ExcludePatterns = stored.ExcludePatterns
            };

        // Saved and synced in the same order as SaveToDiskAsync, and a failed sync likewise leaves
        // the file written.
        await _localConfigService.SaveAsync(config, cancellationToken);
        var syncResult = await _backupSchedulingService.SyncAsync(config, ConfigFilePath, cancellationToken);
        FooterStatus = syncResult.IsSuccess
            ? "Database feature preference saved. " + syncResult.Message
            : "Database feature preference saved, but " + syncResult.Message;
    }

    /// <summary>
    /// Order matters here: EnableDatabaseBackups is set before the restore toggle because switching
    /// it off clears restore. The provider is set before the endpoint lookup because its handler
    /// rebuilds EndpointOptions. An unknown stored provider or endpoint leaves the current
    /// selection in place.
    /// </summary>
    private void ApplyStoredConfig(StoredAppConfig stored)
    {
        BucketName = stored.BucketName ?? string.Empty;
        AccessKey = stored.AccessKey ?? string.Empty;
        SecretKey = stored.SecretKey ?? string.Empty;
        EnableDatabaseBackups = stored.EnableDatabaseBackups;
        EnableDatabaseRestore = stored.EnableDatabaseRestore;
        DatabaseBackupRootPath = stored.DatabaseBackupRootPath ?? string.Empty;
        MysqldumpPath = stored.MysqldumpPath ?? string.Empty;
        PgDumpPath = stored.PgDumpPath ?? string.Empty;
        SqlcmdPath = stored.SqlcmdPath ?? string.Empty;

        // FileBackupSchedule is read without a null check, so the stored configuration must always
        // carry one.
        EnableFileBackupSchedule = stored.FileBackupSchedule.Enabled;
        SelectedFileBackupFrequency = ResolveScheduleFrequency(stored.FileBackupSchedule, ScheduleFrequencyOptions);
        FileBackupDailyTimeText = stored.FileBackupSchedule.DailyTime ?? "02:00";

        // The full schedule may come from the DatabaseBackupSchedule field when the explicit full
        // schedule still holds only default values.
        var fullSchedule = ResolveDatabaseFullSchedule(stored);
        var diffSchedule = ResolveDatabaseDiffSchedule(stored);
        EnableDatabaseFullBackupSchedule = fullSchedule.Enabled;
        SelectedDatabaseFullBackupFrequency = ResolveScheduleFrequency(fullSchedule, DatabaseScheduleFrequencyOptions);
        DatabaseFullBackupTimeText = fullSchedule.DailyTime ?? "02:00";
        SelectedDatabaseFullBackupWeekday = ResolveWeekday(fullSchedule.Weekday);
        SelectedDatabaseFullBackupMonthDay = ResolveMonthDay(fullSchedule.DayOfMonth);

        EnableDatabaseDiffBackupSchedule = diffSchedule.Enabled;
        SelectedDatabaseDiffBackupFrequency = ResolveScheduleFrequency(diffSchedule, DatabaseDiffScheduleFrequencyOptions);
        DatabaseDiffBackupTimeText = diffSchedule.DailyTime ?? "02:00";
        SelectedDatabaseDiffBackupWeekday = ResolveWeekday(diffSchedule.Weekday);
        SelectedDatabaseDiffBackupMonthDay = ResolveMonthDay(diffSchedule.DayOfMonth);
        // A null pattern list becomes an empty text box rather than the constructor's default
        // patterns.
        ExcludePatterns = string.Join("; ", stored.ExcludePatterns ?? new List<string>());

        var provider = ProviderOptions.FirstOrDefault(o => string.Equals(o.Id, stored.Provider, StringComparison.OrdinalIgnoreCase));
        if (provider is not null)
        {
            SelectedProvider = provider;
        }

        // EndpointOptions belongs to whichever provider is selected now, so a stored endpoint from
        // a provider missing from the catalog is not found and the first endpoint stays selected.
        var endpoint = EndpointOptions.FirstOrDefault(o => string.Equals(o.Value, stored.Endpoint, StringComparison.OrdinalIgnoreCase));
        if (endpoint is not null)
        {
            SelectedEndpoint = endpoint;
        }

        // Stored folders replace the list entirely, and the first one is selected so the remove
        // command becomes available.
        BackupFolders.Clear();
        foreach (var folder in stored.BackupFolders ?? new List<StoredBackupFolder>())
        {
            BackupFolders.Add(new BackupFolderItem
            {
                LocalPath = folder.LocalPath,
                RemoteSubfolder = folder.RemoteSubfolder
            });
        }

        SelectedBackupFolder = BackupFolders.FirstOrDefault();
    }

    /// <summary>
    /// Commas are treated as semicolons, then blank pieces are dropped; for example "*.tmp, *.log;;
    /// cache/" becomes "*.tmp", "*.log" and "cache/".
    /// </summary>
    private List<string> ParseExcludePatterns()
    {
        if (string.IsNullOrWhiteSpace(ExcludePatterns))
        {
            return new();
        }

        return ExcludePatterns
            .Replace(",", ";")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => v.Trim())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .ToList();
    }

    /// <summary>
    /// A null option counts as daily. "daily" stores Frequency "daily" with IntervalHours 6,
    /// because the id does not parse as a number, while "12" stores "hourly" with 12. Intervals are
    /// clamped to 1 through 24 and BackupType is always "full".
    /// </summary>
    private static StoredBackupSchedule BuildSchedule(
        bool enabled,
        ScheduleFrequencyOption? option,
        string timeText)
    {
        var id = option?.Id ?? "daily";
        var isDaily = string.Equals(id, "daily", StringComparison.OrdinalIgnoreCase);
        var intervalHours = int.TryParse(id, out var parsed) ? parsed : 6;
        return new StoredBackupSchedule
        {
            Enabled = enabled,
            Frequency = isDaily ? "daily" : "hourly",
            DailyTime = timeText,
            IntervalHours = Math.Clamp(intervalHours, 1, 24),
            BackupType = "full"
        };
    }

    /// <summary>
    /// A numeric id becomes "hourly" with that interval; any other id (daily, weekly, monthly) is
    /// stored as the frequency with IntervalHours 0. Weekday and DayOfMonth are always written, as
    /// "monday" and 1 when unset, even for a daily schedule.
    /// </summary>
    private static StoredBackupSchedule BuildDatabaseSchedule(
        bool enabled,
        ScheduleFrequencyOption? frequencyOption,
        string timeText,
        WeekdayOption? weekdayOption,
        MonthDayOption? monthDayOption,
        string backupType)
    {
        var id = frequencyOption?.Id ?? "daily";
        var isHourly = int.TryParse(id, out var parsed);
        return new StoredBackupSchedule
        {
            Enabled = enabled,
            Frequency = isHourly ? "hourly" : id,
            DailyTime = timeText,
            IntervalHours = isHourly ? Math.Clamp(parsed, 1, 24) : 0,
            BackupType = backupType,
            Weekday = weekdayOption?.Id ?? "monday",
            DayOfMonth = monthDayOption?.Value ?? 1
        };
    }

    /// <summary>
    /// Writes the same values as the full database schedule into DatabaseBackupSchedule, the field
    /// ResolveDatabaseFullSchedule falls back to when the full schedule still looks like defaults.
    /// </summary>
    private StoredBackupSchedule BuildLegacyDatabaseSchedule() =>
        BuildDatabaseSchedule(
            EnableDatabaseFullBackupSchedule && EnableDatabaseBackups,
            SelectedDatabaseFullBackupFrequency,
            DatabaseFullBackupTimeText,
            SelectedDatabaseFullBackupWeekday,
            SelectedDatabaseFullBackupMonthDay,
            backupType: "full");

    /// <summary>
    /// Reverses the frequency mapping: a non-hourly schedule gives its trimmed, lowercased
    /// frequency, and a null schedule gives "daily". An hourly one gives its clamped hours as text,
    /// so 0 becomes "1" and 30 becomes "24".
    /// </summary>
    private static string ResolveScheduleOptionId(StoredBackupSchedule schedule)
    {
        if (!string.Equals(schedule?.Frequency, "hourly", StringComparison.OrdinalIgnoreCase))
        {
            return (schedule?.Frequency ?? "daily").Trim().ToLowerInvariant();
        }

        var hours = Math.Clamp(schedule?.IntervalHours ?? 1, 1, 24);
        return hours.ToString();
    }

    /// <summary>
    /// An id that is not in the given list falls back to Daily; for example hourly every 3 hours is
    /// not a file option, so it loads as Daily. First cannot throw for the seeded lists, since each
    /// contains "daily".
    /// </summary>
    private static ScheduleFrequencyOption ResolveScheduleFrequency(
        StoredBackupSchedule schedule,
        ObservableCollection<ScheduleFrequencyOption> options)
    {
        var key = ResolveScheduleOptionId(schedule);
        return options.FirstOrDefault(o => o.Id == key) ?? options.First(o => o.Id == "daily");
    }

    /// <summary>
    /// Blank or unknown weekdays fall back to the first option, Monday.
    /// </summary>
    private WeekdayOption ResolveWeekday(string? weekday)
    {
        var key = string.IsNullOrWhiteSpace(weekday) ? "monday" : weekday.Trim().ToLowerInvariant();
        return WeekdayOptions.FirstOrDefault(o => o.Id == key) ?? WeekdayOptions.First();
    }

    /// <summary>
    /// Clamping makes the lookup always succeed against the 1 to 31 list; 0 loads as 1 and 45 as
    /// 31.
    /// </summary>
    private MonthDayOption ResolveMonthDay(int day)
    {
        var clamped = Math.Clamp(day, 1, 31);
        return MonthDayOptions.First(o => o.Value == clamped);
    }

    /// <summary>
    /// The full schedule is dereferenced by HasExplicitDatabaseSchedule, so the stored
    /// configuration must carry one even when it is unused.
    /// </summary>
    private static StoredBackupSchedule ResolveDatabaseFullSchedule(StoredAppConfig stored)
    {
        // Prefer the explicit full schedule; fall back to the legacy single database schedule.
        return HasExplicitDatabaseSchedule(stored.DatabaseFullBackupSchedule)
            ? stored.DatabaseFullBackupSchedule
            : stored.DatabaseBackupSchedule;
    }

    /// <summary>
    /// The differential schedule has no fallback and is used exactly as stored.
    /// </summary>
    private static StoredBackupSchedule ResolveDatabaseDiffSchedule(StoredAppConfig stored)
    {
        return stored.DatabaseDiffBackupSchedule;
    }

    /// <summary>
    /// True when any field differs from the defaults BuildDatabaseSchedule writes for an untouched
    /// schedule, or when the schedule is marked as differential. A disabled, daily, 02:00, Monday,
    /// day-1 full schedule therefore gives false, and the fallback schedule is loaded instead.
    /// </summary>
    private static bool HasExplicitDatabaseSchedule(StoredBackupSchedule schedule)
    {
        return schedule.Enabled
            || !string.Equals(schedule.Frequency ?? "daily", "daily", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(schedule.DailyTime ?? "02:00", "02:00", StringComparison.OrdinalIgnoreCase)
            || schedule.DayOfMonth != 1
            || !string.Equals(schedule.Weekday ?? "monday", "monday", StringComparison.OrdinalIgnoreCase)
            || string.Equals(schedule.BackupType, "diff", StringComparison.OrdinalIgnoreCase);
    }
}
