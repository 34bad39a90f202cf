/*
 * Backs the restore page: it reads the saved configuration, turns each usable backup folder and,
 * when enabled, each named database backup profile into a selectable source, and lists the remote
 * contents of the chosen source. LoadAsync must run first; setting SelectedSource then starts a
 * listing at that source's remote root, and Refresh, Up and browsing into a folder reload at other
 * paths. _currentRemotePath, set only when a listing result is applied, is the base from which
 * navigation and the restore and timestamp request builders form remote and local paths. IsBusy
 * and the commands' CanExecute states are re-evaluated around each listing call.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RemoteVault.Core.Services;

namespace RemoteVault.Desktop.WPF.ViewModels;

public partial class RestorePageViewModel : ObservableObject
{
    private readonly IAppConfigStore _localConfigService;
    private readonly IRemoteBrowserService _remoteBrowserService;
    private readonly IDatabaseBackupService _databaseBackupService;
    /// <summary>
    /// Captured at construction so listing results can be posted back to the thread that created
    /// the view model; it is null when that thread has no context, and DispatchToUi then runs
    /// actions inline.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;
    private StoredAppConfig? _storedConfig;

    [ObservableProperty]
    private RestoreSourceOption? _selectedSource;

    [ObservableProperty]
    private RestoreBrowserItem? _selectedBrowserItem;

    [ObservableProperty]
    private string _pageTitle = "Restore";

    [ObservableProperty]
    private string _pageSubtitle = "Pick a backed-up folder, browse its files, and restore what you need.";

    [ObservableProperty]
    private string _remotePath = string.Empty;

    [ObservableProperty]
    private string _destinationFolder = string.Empty;

    [ObservableProperty]
    private bool _restoreToOriginal = false;

    [ObservableProperty]
    private bool _restoreToCustom = true;

    [ObservableProperty]
    private string _statusMessage = "Configuration OK.";

    [ObservableProperty]
    private string _footerMessage = "Choose a backed-up folder to see its files.";

    [ObservableProperty]
    private bool _isLoaded;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasValidConfiguration;

    public ObservableCollection<RestoreSourceOption> SourceOptions { get; } = [];
    public ObservableCollection<RestoreBrowserItem> BrowserItems { get; } = [];
    /// <summary>
    /// Path of the last applied listing, trimmed; empty until the first one and after the source is
    /// cleared. RemotePath mirrors it after each listing, but changes to RemotePath are never read
    /// back here.
    /// </summary>
    private string _currentRemotePath = string.Empty;

    public string ConfigPath => _localConfigService.ConfigPath;
    public string CurrentRemotePath => _currentRemotePath;
    public StoredAppConfig? StoredConfig => _storedConfig;

    public RestorePageViewModel(
        IAppConfigStore localConfigService,
        IRemoteBrowserService remoteBrowserService,
        IDatabaseBackupService databaseBackupService)
    {
        _localConfigService = localConfigService;
        _remoteBrowserService = remoteBrowserService;
        _databaseBackupService = databaseBackupService;
        _uiContext = SynchronizationContext.Current;
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Runs once per instance: later calls return at once, even after a missing configuration,
        // so changed settings are not reread by this instance.
        if (IsLoaded)
        {
            return;
        }

        _storedConfig = await _localConfigService.LoadAsync(cancellationToken);

        // With no configuration SourceOptions stays empty and SelectedSource stays null, so every
        // browse and restore command that needs a source stays disabled.
        if (_storedConfig is null)
        {
            HasValidConfiguration = false;
            StatusMessage = "Settings are missing or invalid. Open Settings to set up RemoteVault first.";
            FooterMessage = "No saved configuration file was found. Complete Settings first.";
            IsLoaded = true;
            return;
        }

        await BuildSourcesAsync(_storedConfig, cancellationToken);
        // Valid only when at least one source was built and all four connection settings are
        // non-blank.
        HasValidConfiguration = SourceOptions.Count > 0
            && !string.IsNullOrWhiteSpace(_storedConfig.BucketName)
            && !string.IsNullOrWhiteSpace(_storedConfig.Endpoint)
            && !string.IsNullOrWhiteSpace(_storedConfig.AccessKey)
            && !string.IsNullOrWhiteSpace(_storedConfig.SecretKey);
        FooterMessage = HasValidConfiguration
            ? "Select a backup source to browse its remote contents."
            : "Settings are incomplete. Finish them in Settings before restoring.";
        // Setting the first source fires OnSelectedSourceChanged, which starts the first listing.
        // That path checks only that a configuration and a source exist, not
        // HasValidConfiguration.
        SelectedSource = SourceOptions.FirstOrDefault();
        IsLoaded = true;
    }

    private bool CanBrowseRemote() => HasValidConfiguration && SelectedSource is not null && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanBrowseRemote))]
    private async Task RefreshAsync()
    {
        // Guards direct calls that bypass CanExecute.
        if (_storedConfig is null || SelectedSource is null)
        {
            FooterMessage = "Select a backup source first.";
            return;
        }

        await LoadRemoteListingAsync(_currentRemotePath);
    }

    private bool CanGoUp()
    {
        // Up is allowed only below the source root, comparing both paths without trailing slashes
        // and ignoring case; for root "vault:bkt/docs", "vault:bkt/docs/" disables Up while
        // "vault:bkt/docs/a" enables it.
        return CanBrowseRemote()
            && SelectedSource is not null
            && !string.Equals(_currentRemotePath.TrimEnd('/'), SelectedSource.RemoteRoot.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand(CanExecute = nameof(CanGoUp))]
    private async Task UpAsync()
    {
        if (SelectedSource is null)
        {
            return;
        }

        var rootPath = SelectedSource.RemoteRoot.TrimEnd('/');
        // A blank current path is treated as the root, so Up does nothing before the first
        // listing.
        var currentPath = string.IsNullOrWhiteSpace(_currentRemotePath) ? rootPath : _currentRemotePath.TrimEnd('/');

        if (string.Equals(currentPath, rootPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Parent is everything before the last slash: for root "vault:bkt/docs" and current
        // "vault:bkt/docs/a/b" this gives "vault:bkt/docs/a".
        var lastSlashIndex = currentPath.LastIndexOf('/');
        var parentPath = lastSlashIndex > 0 ? currentPath[..lastSlashIndex] : rootPath;

        // Clamps so Up never lists above the source root, even if the current path somehow sits
        // outside it.
        if (parentPath.Length < rootPath.Length)
        {
            parentPath = rootPath;
        }

        await LoadRemoteListingAsync(parentPath);
    }

    public async Task BrowseIntoSelectedItemAsync()
    {
        if (SelectedBrowserItem is null || !SelectedBrowserItem.IsDirectory)
        {
            return;
        }

        // The item's RelativePath is appended to the current path: current "vault:bkt/docs/" with
        // item "/photos" gives "vault:bkt/docs/photos". Files and a null selection are ignored.
        var nextPath = _currentRemotePath.TrimEnd('/') + "/" + SelectedBrowserItem.RelativePath.TrimStart('/');
        await LoadRemoteListingAsync(nextPath);
    }

    public void SetDestinationFolder(string folderPath)
    {
        // A null argument becomes an empty destination rather than throwing.
        DestinationFolder = folderPath?.Trim() ?? string.Empty;
        FooterMessage = string.IsNullOrWhiteSpace(DestinationFolder)
            ? "Destination cleared."
            : $"Destination set to {DestinationFolder}";
    }

    public RestoreBaseEntry? BuildCurrentBaseEntry()
    {
        if (SelectedSource is null)
        {
            return null;
        }

        return new RestoreBaseEntry
        {
            Display = SelectedSource.DisplayName,
            LocalPath = SelectedSource.LocalPath,
            SubFolder = SelectedSource.RemoteSubfolder
        };
    }

    public IReadOnlyList<RestoreTaskRequest> BuildRestoreTasks(IEnumerable<RestoreBrowserItem> items)
    {
        if (SelectedSource is null)
        {
            return [];
        }

        var tasks = new List<RestoreTaskRequest>();

        foreach (var item in items)
        {
            // Items whose RelativePath is null, blank or only slashes produce no task.
            var relativePath = (item.RelativePath ?? string.Empty).Trim().Trim('/');
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                continue;
            }

            // For current "vault:bkt/docs/a" and item "b.txt" this gives "vault:bkt/docs/a/b.txt";
            // backslashes are turned into slashes.
            var remoteItemPath = (_currentRemotePath.TrimEnd('/') + "/" + relativePath).Replace("\\", "/");
            // The local target is taken relative to the source root, not to the current folder, so
            // the source's folder layout is recreated under DestinationFolder: with root
            // "vault:bkt/docs" the file above lands at DestinationFolder\a\b.txt on Windows.
            var relativeUnderRoot = RelativeUnderSourceRoot(remoteItemPath, relativePath);

            tasks.Add(new RestoreTaskRequest
            {
                RemoteItemPath = remoteItemPath,
                LocalTarget = Path.Combine(DestinationFolder, relativeUnderRoot.Replace("/", Path.DirectorySeparatorChar.ToString())),
                IsDirectory = item.IsDirectory
            });
        }

        return tasks;
    }

    public (IReadOnlyList<string> FolderRemotePaths, IReadOnlyList<RestoreTimestampFileItem> FileItems) BuildTimestampSelection(IEnumerable<RestoreBrowserItem> items)
    {
        var folderPaths = new List<string>();
        var fileItems = new List<RestoreTimestampFileItem>();
        // Uses the same base path as BuildRestoreTasks, but folders and files are split into
        // separate lists for timestamp-based restore.
        var currentPath = (_currentRemotePath ?? string.Empty).Trim().TrimEnd('/');

        foreach (var item in items)
        {
            var relativePath = (item.RelativePath ?? string.Empty).Trim().Trim('/');
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                continue;
            }

            if (item.IsDirectory)
            {
                // Folders are returned as full remote paths, for example "vault:bkt/docs/photos".
                folderPaths.Add((currentPath + "/" + relativePath).TrimEnd('/'));
            }
            else
            {
                // A file's path is split at its last slash: current "vault:bkt/docs" with
                // "a/b.txt" gives ParentRemote "vault:bkt/docs/a", FileName "b.txt" and
                // RelativePath "a/b.txt" under root "vault:bkt/docs".
                var normalized = relativePath.Replace("\\", "/").Trim('/');
                var lastSlash = normalized.LastIndexOf('/');
                fileItems.Add(new RestoreTimestampFileItem
                {
                    ParentRemote = lastSlash >= 0 ? (currentPath + "/" + normalized[..lastSlash]).TrimEnd('/') : currentPath,
                    FileName = lastSlash >= 0 ? normalized[(lastSlash + 1)..] : normalized,
                    RelativePath = RelativeUnderSourceRoot(currentPath + "/" + normalized, normalized)
                });
            }
        }

        return (folderPaths, fileItems);
    }

    /// <summary>
    /// Strips the source root and its slash from an item path. When no source is selected the
    /// prefix is just "/", which paths of the form "name:bucket/..." do not start with, so the
    /// caller's own relative path is returned instead.
    /// </summary>
    private string RelativeUnderSourceRoot(string remoteItemPath, string relativePath)
    {
        var sourceRoot = (SelectedSource?.RemoteRoot ?? string.Empty).TrimEnd('/');
        return remoteItemPath.StartsWith(sourceRoot + "/", StringComparison.OrdinalIgnoreCase)
            ? remoteItemPath[(sourceRoot.Length + 1)..]
            : relativePath;
    }

    private bool CanRestoreSelection()
    {
        // Besides a selected source and item, a non-blank destination is required before restore
        // can run.
        return !IsBusy && SelectedSource is not null && SelectedBrowserItem is not null && !string.IsNullOrWhiteSpace(DestinationFolder);
    }

    [RelayCommand(CanExecute = nameof(CanRestoreSelection))]
    private void RestoreSelected()
    {
        FooterMessage = "Restore execution is ready with source mapping, destination mode, and remote browser navigation.";
    }

    private bool CanShowVersions()
    {
        return !IsBusy && SelectedBrowserItem is not null && !SelectedBrowserItem.IsDirectory;
    }

    [RelayCommand(CanExecute = nameof(CanShowVersions))]
    private void ShowVersions()
    {
        FooterMessage = "Version browsing is available from this page.";
    }

    [RelayCommand(CanExecute = nameof(CanBrowseRemote))]
    private void RestoreFolderByTimestamp()
    {
        FooterMessage = "Timestamp restore ready.";
    }

    public void SetDestinationMode(bool restoreToOriginal)
    {
        // The two mode flags are always set as opposites. Switching to custom keeps whatever
        // DestinationFolder already holds, and switching to original with no source selected
        // changes only the flags.
        RestoreToOriginal = restoreToOriginal;
        RestoreToCustom = !restoreToOriginal;
        if (restoreToOriginal && SelectedSource is not null)
        {
            DestinationFolder = SelectedSource.LocalPath;
            FooterMessage = "Destination switched to the original local source folder.";
        }
        else if (!restoreToOriginal)
        {
            FooterMessage = "Destination switched to a custom restore path.";
        }
    }

    partial void OnSelectedSourceChanged(RestoreSourceOption? value)
    {
        // The returned task is discarded, so the property setter returns before the listing loads;
        // LoadRemoteListingAsync reports its own failures through the status and footer messages.
        _ = HandleSourceSelectionChangedAsync(value);
    }

    partial void OnSelectedBrowserItemChanged(RestoreBrowserItem? value)
    {
        // Only these two commands depend on the selected browser item.
        ShowVersionsCommand.NotifyCanExecuteChanged();
        RestoreSelectedCommand.NotifyCanExecuteChanged();
    }

    // --- Helpers ----------------------------------------------------------

    private async Task BuildSourcesAsync(StoredAppConfig stored, CancellationToken cancellationToken)
    {
        // Cleared first so a rebuild does not add duplicate sources.
        SourceOptions.Clear();

        // A blank remote name falls back to "RemoteVault"; it forms the prefix of every RemoteRoot
        // as "name:bucket/subfolder".
        var remoteName = string.IsNullOrWhiteSpace(stored.RemoteName) ? "RemoteVault" : stored.RemoteName.Trim();
        var bucketName = stored.BucketName.Trim();

        foreach (var folder in stored.BackupFolders)
        {
            // Folders missing either a local path or a remote subfolder are skipped and never
            // become sources.
            if (string.IsNullOrWhiteSpace(folder.LocalPath) || string.IsNullOrWhiteSpace(folder.RemoteSubfolder))
            {
                continue;
            }

            var localPath = folder.LocalPath.Trim();
            // Normalized to forward slashes without outer slashes: " \docs\work\ " becomes
            // "docs/work".
            var remoteSubfolder = folder.RemoteSubfolder.Trim().Replace("\\", "/").Trim('/');
            // Display name is the local folder's last segment; when the path has no last segment
            // the remote subfolder is shown instead.
            var displayName = Path.GetFileName(localPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = remoteSubfolder;
            }

            SourceOptions.Add(new RestoreSourceOption
            {
                DisplayName = $"{displayName} ({localPath})",
                LocalPath = localPath,
                RemoteSubfolder = remoteSubfolder,
                RemoteRoot = $"{remoteName}:{bucketName}/{remoteSubfolder}".Replace("\\", "/")
            });
        }

        // Database sources are appended after the folder sources, so a folder source, when one
        // exists, is the one LoadAsync selects by default.
        if (stored.EnableDatabaseRestore)
        {
            await AddDatabaseRestoreSourcesAsync(stored, remoteName, bucketName, cancellationToken);
        }
    }

    private async Task AddDatabaseRestoreSourcesAsync(
        StoredAppConfig stored,
        string remoteName,
        string bucketName,
        CancellationToken cancellationToken)
    {
        // Database sources need a bucket; with a blank bucket none are added.
        if (string.IsNullOrWhiteSpace(bucketName))
        {
            return;
        }

        DatabaseBackupLoadResult loaded = await _databaseBackupService.LoadProfilesAsync(ConfigPath, cancellationToken);
        // A failed profile load or an empty profile list adds no sources and shows no message.
        if (!loaded.IsSuccess || loaded.Profiles.Count == 0)
        {
            return;
        }

        string databaseBackupRoot = NativeDatabaseBackupService.ResolveDatabaseBackupRoot(stored, ConfigPath);

        foreach (DatabaseBackupProfilePayload profile in loaded.Profiles)
        {
            if (string.IsNullOrWhiteSpace(profile.Name))
            {
                continue;
            }

            // Each profile maps to a local folder under the database backup root and a remote
            // folder under "dbbackup/", both using the sanitized name.
            string safeProfileName = BuildSafeProfileFolderName(profile.Name);
            string localPath = Path.Combine(databaseBackupRoot, safeProfileName);
            string remoteSubfolder = $"dbbackup/{safeProfileName}";

            SourceOptions.Add(new RestoreSourceOption
            {
                DisplayName = $"DB Backup - {profile.Name} ({localPath})",
                LocalPath = localPath,
                RemoteSubfolder = remoteSubfolder,
                RemoteRoot = $"{remoteName}:{bucketName}/{remoteSubfolder}".Replace("\\", "/"),
                SourceKind = "dbrestore"
            });
        }
    }

    private static string BuildSafeProfileFolderName(string profileName)
    {
        // Letters, digits, '-' and '_' are kept and everything else becomes '_', then outer
        // underscores are trimmed: "Sales DB #1" becomes "Sales_DB__1", and "##" trims to empty
        // and falls back to "profile".
        string sanitized = new string((profileName ?? "profile").Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_').ToArray()).Trim('_');
        return string.IsNullOrWhiteSpace(sanitized) ? "profile" : sanitized;
    }

    private async Task HandleSourceSelectionChangedAsync(RestoreSourceOption? source)
    {
        // Clearing the source also clears the listing and current path, leaving Up disabled.
        if (source is null)
        {
            BrowserItems.Clear();
            _currentRemotePath = string.Empty;
            RemotePath = string.Empty;
            UpCommand.NotifyCanExecuteChanged();
            return;
        }

        // In restore-to-original mode the destination follows the newly chosen source's local
        // folder.
        if (RestoreToOriginal)
        {
            DestinationFolder = source.LocalPath;
        }

        await LoadRemoteListingAsync(source.RemoteRoot);
    }

    private async Task LoadRemoteListingAsync(string remotePath)
    {
        // A blank path, a missing configuration or no selected source makes this a no-op, so no
        // busy state is set.
        if (_storedConfig is null || SelectedSource is null || string.IsNullOrWhiteSpace(remotePath))
        {
            return;
        }

        // The source is captured so results that arrive after the user picks another source can be
        // detected and dropped.
        var source = SelectedSource;
        // Busy disables the commands whose CanExecute checks IsBusy until the finally block clears
        // it.
        IsBusy = true;
        RefreshCommand.NotifyCanExecuteChanged();
        UpCommand.NotifyCanExecuteChanged();
        RestoreSelectedCommand.NotifyCanExecuteChanged();
        ShowVersionsCommand.NotifyCanExecuteChanged();
        RestoreFolderByTimestampCommand.NotifyCanExecuteChanged();

        try
        {
            // The listing call takes no cancellation token, so a listing in progress runs to
            // completion.
            var entries = await _remoteBrowserService.ListAsync(_storedConfig, remotePath);
            DispatchToUi(() =>
            {
                // Stale results for a previously selected source are discarded without touching
                // the list or current path.
                if (source != SelectedSource)
                {
                    return;
                }

                BrowserItems.Clear();
                foreach (var entry in entries)
                {
                    // File sizes are shown in KiB with one decimal place: 1536 bytes shows as
                    // "1.5". Folders and files of unknown size show an empty string.
                    BrowserItems.Add(new RestoreBrowserItem
                    {
                        Name = entry.Name,
                        RelativePath = entry.RelativePath,
                        Type = entry.IsDirectory ? "Dir" : "File",
                        SizeDisplay = !entry.IsDirectory && entry.SizeBytes.HasValue
                            ? Math.Round(entry.SizeBytes.Value / 1024d, 1).ToString("0.0")
                            : string.Empty,
                        Modified = entry.ModifiedDisplay,
                        IsDirectory = entry.IsDirectory
                    });
                }

                // The current path moves only when the result for the still-selected source is
                // applied, so Up, browsing and task building always start from the folder actually
                // shown.
                _currentRemotePath = remotePath.Trim();
                RemotePath = _currentRemotePath;
                // Selecting the first entry fires OnSelectedBrowserItemChanged, updating the
                // version and restore commands.
                SelectedBrowserItem = BrowserItems.FirstOrDefault();
                var folderCount = BrowserItems.Count(i => i.IsDirectory);
                StatusMessage = $"Loaded {folderCount} folder(s), {BrowserItems.Count - folderCount} file(s) from {_currentRemotePath}.";
                FooterMessage = StatusMessage;
                RefreshCommand.NotifyCanExecuteChanged();
                UpCommand.NotifyCanExecuteChanged();
                RestoreSelectedCommand.NotifyCanExecuteChanged();
                ShowVersionsCommand.NotifyCanExecuteChanged();
                RestoreFolderByTimestampCommand.NotifyCanExecuteChanged();
            });
        }
        catch (Exception ex)
        {
            DispatchToUi(() =>
            {
                if (source != SelectedSource)
                {
                    return;
                }

                BrowserItems.Clear();
                // On failure the current path still moves to the requested path, so Refresh
                // retries that same path.
                _currentRemotePath = remotePath.Trim();
                RemotePath = _currentRemotePath;
                StatusMessage = "Could not load the backed-up files.";
                FooterMessage = ex.Message;
                RefreshCommand.NotifyCanExecuteChanged();
                UpCommand.NotifyCanExecuteChanged();
                RestoreSelectedCommand.NotifyCanExecuteChanged();
                ShowVersionsCommand.NotifyCanExecuteChanged();
                RestoreFolderByTimestampCommand.NotifyCanExecuteChanged();
            });
        }
        finally
        {
            // Post only queues the applied result, so this block can run before it; the lambdas
            // re-notify the commands when they finally run for that reason.
            IsBusy = false;
            RefreshCommand.NotifyCanExecuteChanged();
            UpCommand.NotifyCanExecuteChanged();
            RestoreSelectedCommand.NotifyCanExecuteChanged();
            ShowVersionsCommand.NotifyCanExecuteChanged();
            RestoreFolderByTimestampCommand.NotifyCanExecuteChanged();
        }
    }

    private void DispatchToUi(Action action)
    {
        if (_uiContext is not null)
        {
            // Post runs the action later on the captured context; without a context the action
            // runs immediately on the calling thread.
            _uiContext.Post(_ => action(), null);
            return;
        }

        action();
    }


}
