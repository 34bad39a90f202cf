/*
 * Backs a page that lists database backup profiles, loads and saves them through the backup
 * service at the configured path, and runs backups on request. Each async operation sets IsBusy
 * around its awaited service call. The IsBusy and IsStorageLocked change hooks re-raise
 * notifications for the computed CanEditProfiles, CanRunBackups and UnlockButtonVisibility.
 * Editing is gated by IsUnlocked, which combines the first-run state read at construction, the
 * lock state reported by the service, the launch mode and the session flag set by UnlockEditing.
 * Loaded profiles reach the collection through the synchronization context captured in the
 * constructor.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RemoteVault.Core.Services;

namespace RemoteVault.Desktop.WPF.ViewModels;

public partial class DatabaseBackupsPageViewModel : ObservableObject
{
    private readonly IAppConfigStore _localConfigService;
    private readonly IDatabaseBackupService _databaseBackupService;
    private readonly AppLaunchOptions _launchOptions;
    /// <summary>
    /// Null when the instance is built without a current context, in which case DispatchToUi runs
    /// actions inline.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;
    /// <summary>
    /// Read once in the constructor, so a configuration file written later is not seen by this
    /// instance. While it is false, IsUnlocked is always true.
    /// </summary>
    private readonly bool _hasUsableConfiguration;

    // When the user clicks "Edit databases", storage is unlocked for the rest of this session.
    // We keep it in memory only so the app still opens locked by default next time.
    private bool _editingUnlocked;

    // Storage is considered unlocked when it is not locked, when this flag is on, when the app is being opened
    // from "Database settings", or when first-run setup has not finished yet.
    private bool IsUnlocked => !_hasUsableConfiguration || !IsStorageLocked || _launchOptions.IsDatabaseConfigMode || _editingUnlocked;

    /// <summary>
    /// This is computed and raises no notification of its own, so every input that changes it must
    /// raise the notification by hand.
    /// </summary>
    public bool CanEditProfiles => !IsBusy && IsUnlocked;

    public Visibility UnlockButtonVisibility =>
        IsUnlocked ? Visibility.Collapsed : Visibility.Visible;

    [RelayCommand]
    private void UnlockEditing()
    {
        _editingUnlocked = true;
        // _editingUnlocked is a plain field, so the bound properties that depend on it must be
        // refreshed explicitly.
        OnPropertyChanged(nameof(CanEditProfiles));
        OnPropertyChanged(nameof(UnlockButtonVisibility));
        FooterMessage = "Editing is on. Select Save to keep your changes.";
    }

    /// <summary>
    /// Ignores the lock state, so backups can run while profile editing is locked.
    /// </summary>
    public bool CanRunBackups => !IsBusy;

    [ObservableProperty]
    private string _pageTitle = "Database backup";

    [ObservableProperty]
    private string _pageSubtitle = "Set up the databases to back up and run full or differential backups.";

    [ObservableProperty]
    private string _statusMessage = "Databases";

    [ObservableProperty]
    private string _footerMessage = "Loading...";

    [ObservableProperty]
    private DatabaseBackupProfileItem? _selectedProfile;

    [ObservableProperty]
    private bool _isLoaded;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isStorageLocked;

    public string ConfigPath => _localConfigService.ConfigPath;

    public ObservableCollection<DatabaseBackupProfileItem> Profiles { get; } = new();

    public DatabaseBackupsPageViewModel(IAppConfigStore localConfigService, IDatabaseBackupService databaseBackupService, AppLaunchOptions launchOptions)
    {
        _localConfigService = localConfigService;
        _databaseBackupService = databaseBackupService;
        _launchOptions = launchOptions;
        _uiContext = SynchronizationContext.Current;
        _hasUsableConfiguration = localConfigService.HasUsableConfigurationFile();
    }

    /// <summary>
    /// IsLoaded is set only when ReloadAsync returns normally, and that includes a failed service
    /// result. A cancellation or exception leaves it false, so the next call tries again.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (IsLoaded)
        {
            return;
        }

        await ReloadAsync(cancellationToken);
        IsLoaded = true;
    }

    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;

        try
        {
            var result = await _databaseBackupService.LoadProfilesAsync(ConfigPath, cancellationToken);
            if (!result.IsSuccess)
            {
                // The failure path runs inline and not through DispatchToUi. Setting the lock
                // turns CanEditProfiles off unless another unlock condition holds.
                Profiles.Clear();
                StatusMessage = "Could not load the databases";
                FooterMessage = result.Message;
                IsStorageLocked = true;
                return;
            }

            // The profiles are applied in a posted action, so they can appear after the finally
            // block has already cleared IsBusy.
            ApplyProfiles(result);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<DatabaseBackupSaveResult> SaveAsync(CancellationToken cancellationToken = default)
    {
        // Returns without calling the service, and uses ExitCode -1 to mark the refusal.
        if (!CanEditProfiles)
        {
            return new DatabaseBackupSaveResult
            {
                IsSuccess = false,
                ExitCode = -1,
                Message = "Select Edit databases before saving."
            };
        }

        IsBusy = true;

        try
        {
            // Every in-memory profile is sent, not only the selected one.
            var result = await _databaseBackupService.SaveProfilesAsync(ConfigPath, Profiles.Select(p => p.ToPayload()).ToList(), cancellationToken);
            FooterMessage = result.Message;

            if (result.IsSuccess)
            {
                // On failure the lock and status stay unchanged and only the footer shows the
                // message. If the service relocks storage, _editingUnlocked still keeps editing
                // available for the rest of the session.
                IsStorageLocked = result.IsLocked;
                StatusMessage = "Databases";
            }

            return result;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<DatabaseBackupRunResult> RunNowAsync(
        string backupType,
        IReadOnlyList<string> selectedProfileIds,
        Action<DatabaseBackupWorkerEvent>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        IsBusy = true;

        try
        {
            var result = await _databaseBackupService.RunNowAsync(new DatabaseBackupRunRequest
            {
                ConfigPath = ConfigPath,
                BackupType = backupType,
                SelectedProfileIds = selectedProfileIds.ToList(),
                Profiles = Profiles.Select(p => p.ToPayload()).ToList()
            }, onProgress, cancellationToken);

            FooterMessage = result.Message;
            StatusMessage = result.IsSuccess ? "Databases" : "Backup finished with errors";
            return result;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void UpsertProfile(DatabaseBackupProfileItem profile)
    {
        // Matching ignores case, so "Sales" replaces an existing "sales" at the same index and
        // keeps the list order. Two null ids also compare as equal.
        var existing = Profiles.FirstOrDefault(i => string.Equals(i.ProfileId, profile.ProfileId, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            Profiles.Add(profile);
            SelectedProfile = profile;
            FooterMessage = "Profile added.";
        }
        else
        {
            var index = Profiles.IndexOf(existing);
            Profiles[index] = profile;
            SelectedProfile = profile;
            FooterMessage = "Profile updated.";
        }

        StatusMessage = "Databases";
    }

    public void RemoveProfiles(IEnumerable<DatabaseBackupProfileItem> profilesToRemove)
    {
        // Blank ids are dropped and the case-insensitive set merges "A" and "a" into one entry.
        // Passing both therefore reports "Profile removed."
        var idsToRemove = profilesToRemove
            .Select(i => i.ProfileId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (idsToRemove.Count == 0)
        {
            return;
        }

        // Iterating backwards means RemoveAt only shifts indexes that have already been visited.
        for (var i = Profiles.Count - 1; i >= 0; i--)
        {
            if (idsToRemove.Contains(Profiles[i].ProfileId))
            {
                Profiles.RemoveAt(i);
            }
        }

        // Selection always resets to the first remaining profile, or to null when the list is
        // empty.
        SelectedProfile = Profiles.FirstOrDefault();
        FooterMessage = idsToRemove.Count == 1 ? "Profile removed." : $"{idsToRemove.Count} profiles removed.";
        StatusMessage = "Databases";
    }

    private void ApplyProfiles(DatabaseBackupLoadResult result)
    {
        // The clear and rebuild run as one posted action, so the collection-change events fire on
        // the captured context.
        DispatchToUi(() =>
        {
            Profiles.Clear();

            foreach (var profile in result.Profiles)
            {
                Profiles.Add(DatabaseBackupProfileItem.FromPayload(profile));
            }

            SelectedProfile = Profiles.FirstOrDefault();
            // This must run before the footer is built, because BuildLoadFooterMessage reads
            // IsUnlocked, and IsUnlocked reads IsStorageLocked.
            IsStorageLocked = result.IsLocked;

            StatusMessage = "Databases";
            FooterMessage = BuildLoadFooterMessage(result.Message, result.IsLocked);
        });
    }

    private string BuildLoadFooterMessage(string workerMessage, bool isLocked)
    {
        // The lock message takes precedence. When the configuration is unusable, IsUnlocked is
        // true, so this branch cannot fire and the setup message applies instead.
        if (isLocked && !IsUnlocked)
        {
            return "Databases are locked so nothing changes by accident. Select Edit databases to make changes.";
        }

        if (!_hasUsableConfiguration)
        {
            return "Storage is not set up yet. You can add databases now and finish Settings afterwards.";
        }

        return string.IsNullOrWhiteSpace(workerMessage)
            ? "Profiles loaded."
            : workerMessage;
    }

    private void DispatchToUi(Action action)
    {
        if (_uiContext is null)
        {
            action();
            return;
        }

        // Post is asynchronous, so the action runs later even when the caller is already on the UI
        // thread.
        _uiContext.Post(_ => action(), null);
    }

    /// <summary>
    /// These hooks are generated by the ObservableProperty attribute and run after each change to
    /// the value.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditProfiles));
        OnPropertyChanged(nameof(CanRunBackups));
    }

    partial void OnIsStorageLockedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditProfiles));
        OnPropertyChanged(nameof(UnlockButtonVisibility));
    }
}
