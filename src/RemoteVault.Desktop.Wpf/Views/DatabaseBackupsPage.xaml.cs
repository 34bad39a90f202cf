/*
 * Code-behind for a WPF page that edits database backup profiles and starts full or differential
 * backups for the selected ones. The constructor pulls services from App.Services, builds the view
 * model and makes it the DataContext, and profile data is loaded once the page's Loaded event
 * fires. Button handlers hand the work to the view model and turn exceptions into a footer
 * message. The two run handlers and RunBackupAsync share _backupRunInProgress and the run buttons'
 * enabled state. Progress events from a run are moved onto the UI thread before they update the
 * footer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using RemoteVault.Core.Services;
using RemoteVault.Desktop.WPF.ViewModels;

namespace RemoteVault.Desktop.WPF.Views;

public partial class DatabaseBackupsPage : Page
{
    public DatabaseBackupsPageViewModel ViewModel { get; }

    private readonly IDatabaseBackupService _databaseBackupService;
    /// <summary>
    /// Set by the run handlers before they await, and cleared on each exit path of RunBackupAsync
    /// or in the handlers' catch blocks, so a second click during a run returns at once.
    /// </summary>
    private bool _backupRunInProgress;

    public DatabaseBackupsPage()
    {
        _databaseBackupService = App.Services.GetRequiredService<IDatabaseBackupService>();
        ViewModel = new DatabaseBackupsPageViewModel(
            App.Services.GetRequiredService<IAppConfigStore>(),
            _databaseBackupService,
            App.Services.GetRequiredService<AppLaunchOptions>());
        // Set before InitializeComponent, so the XAML's bindings have the view model as their
        // source from the start.
        DataContext = ViewModel;
        InitializeComponent();
        // Loading is deferred to Loaded, and every async void handler catches its own exceptions,
        // because an exception escaping an async void method is rethrown on the dispatcher.
        Loaded += OnPageLoaded;
    }

    private async void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await ViewModel.LoadAsync();
        }
        catch (Exception ex)
        {
            ViewModel.FooterMessage = "Failed to load: " + ex.Message;
        }
    }

    private async void OnAddProfileClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null argument means there is no profile to prefill, and a cancelled dialog yields
            // null, which leaves the list unchanged.
            var profile = ShowProfileEditor(existing: null);
            if (profile is not null)
                ViewModel.UpsertProfile(profile);
        }
        catch (Exception ex)
        {
            ViewModel.FooterMessage = "Failed to add profile: " + ex.Message;
        }
    }

    private async void OnEditProfileClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = GetSelectedProfiles();
            // Editing needs exactly one profile. Because GetSelectedProfiles falls back to
            // SelectedProfile, a count of 0 means nothing is selected at all.
            if (selected.Count != 1)
            {
                MessageBox.Show("Select one database entry to edit.", "Database backup", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var profile = ShowProfileEditor(selected[0]);
            if (profile is not null)
                ViewModel.UpsertProfile(profile);
        }
        catch (Exception ex)
        {
            ViewModel.FooterMessage = "Failed to edit profile: " + ex.Message;
        }
    }

    private void OnDeleteProfileClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = GetSelectedProfiles();
            if (selected.Count == 0)
            {
                MessageBox.Show("Select at least one database entry to delete.", "Database backup", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // With 3 profiles selected the prompt reads "Delete 3 selected profiles?". Any answer
            // other than Yes, including closing the box, cancels the delete.
            if (MessageBox.Show(
                    selected.Count == 1 ? $"Delete profile '{selected[0].ProfileName}'?" : $"Delete {selected.Count} selected profiles?",
                    "Delete profile",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            ViewModel.RemoveProfiles(selected);
        }
        catch (Exception ex)
        {
            ViewModel.FooterMessage = "Failed to delete profile: " + ex.Message;
        }
    }

    private async void OnSaveProfilesClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await ViewModel.SaveAsync();
            // Only failures get a message box, and a successful save shows nothing here.
            if (!result.IsSuccess)
            {
                MessageBox.Show(result.Message, "Database backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            ViewModel.FooterMessage = "Save failed: " + ex.Message;
        }
    }

    private async void OnReloadClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await ViewModel.ReloadAsync();
        }
        catch (Exception ex)
        {
            ViewModel.FooterMessage = "Reload failed: " + ex.Message;
        }
    }

    private async void OnRunFullNowClick(object sender, RoutedEventArgs e)
    {
        if (_backupRunInProgress || ViewModel.IsBusy)
            return;

        _backupRunInProgress = true;
        // The buttons are disabled before the first await, so they are already off while the run
        // is in progress.
        RunFullNowButton.IsEnabled = false;
        RunDiffNowButton.IsEnabled = false;
        try
        {
            await RunBackupAsync("full");
        }
        catch (Exception ex)
        {
            ViewModel.FooterMessage = "Backup failed: " + ex.Message;
            // This repeats the reset for exceptions thrown before RunBackupAsync reaches its
            // try/finally, such as from GetSelectedProfiles or the message box.
            _backupRunInProgress = false;
            SetRunButtonsEnabled(ViewModel.CanRunBackups);
        }
    }

    private async void OnRunDiffNowClick(object sender, RoutedEventArgs e)
    {
        if (_backupRunInProgress || ViewModel.IsBusy)
            return;

        _backupRunInProgress = true;
        RunFullNowButton.IsEnabled = false;
        RunDiffNowButton.IsEnabled = false;
        try
        {
            await RunBackupAsync("diff");
        }
        catch (Exception ex)
        {
            ViewModel.FooterMessage = "Backup failed: " + ex.Message;
            _backupRunInProgress = false;
            SetRunButtonsEnabled(ViewModel.CanRunBackups);
        }
    }

    /// <summary>
    /// Callers pass "full" or "diff" after setting the flag and disabling the buttons, and this
    /// method restores both on every path.
    /// </summary>
    private async Task RunBackupAsync(string backupType)
    {
        var selected = GetSelectedProfiles();
        if (selected.Count == 0)
        {
            MessageBox.Show("Select at least one database entry first.", "Database backup", MessageBoxButton.OK, MessageBoxImage.Information);
            // The finally block below is not reached on this early return, so the reset is done
            // here as well.
            _backupRunInProgress = false;
            SetRunButtonsEnabled(ViewModel.CanRunBackups);
            return;
        }

        try
        {
            var selectedIds = selected.Select(static item => item.ProfileId).ToList();
            // HandleWorkerEvent receives progress events during the run and marshals them to the
            // UI thread itself.
            var result = await ViewModel.RunNowAsync(backupType, selectedIds, HandleWorkerEvent);
            MessageBox.Show(
                result.IsSuccess ? result.Message : "Database backup finished with errors.\n\n" + result.Message,
                "Database backup",
                MessageBoxButton.OK,
                result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            _backupRunInProgress = false;
            // The buttons go back to CanRunBackups rather than plain true, so they stay off if the
            // view model says backups cannot run.
            SetRunButtonsEnabled(ViewModel.CanRunBackups);
        }
    }

    private void SetRunButtonsEnabled(bool isEnabled)
    {
        if (RunFullNowButton is not null)
            RunFullNowButton.IsEnabled = isEnabled;
        if (RunDiffNowButton is not null)
            RunDiffNowButton.IsEnabled = isEnabled;
    }

    private void HandleWorkerEvent(DatabaseBackupWorkerEvent workerEvent)
    {
        // Invoke is synchronous, so the reporting thread waits until the footer has been updated.
        Dispatcher.Invoke(() =>
        {
            // A non-blank Message takes precedence over Payload.Line. If both are blank, the
            // footer keeps its previous text.
            if (!string.IsNullOrWhiteSpace(workerEvent.Message))
            {
                ViewModel.FooterMessage = workerEvent.Message;
                return;
            }

            if (string.IsNullOrWhiteSpace(workerEvent.Payload.Line))
                return;

            ViewModel.FooterMessage = workerEvent.Payload.Line;
        });
    }

    private List<DatabaseBackupProfileItem> GetSelectedProfiles()
    {
        var selected = ProfilesListBox.SelectedItems
            .OfType<DatabaseBackupProfileItem>()
            .ToList();
        // If the ListBox has no selected items, the view model's single SelectedProfile is used,
        // so one bound selection still counts.
        if (selected.Count == 0 && ViewModel.SelectedProfile is not null)
            selected.Add(ViewModel.SelectedProfile);
        return selected;
    }

    private DatabaseBackupProfileItem? ShowProfileEditor(DatabaseBackupProfileItem? existing)
    {
        // Owner ties the modal dialog to the window hosting this page.
        var dialog = new DatabaseProfileEditorDialog(existing, _databaseBackupService, ViewModel.ConfigPath)
        {
            Owner = Window.GetWindow(this)
        };
        // ShowDialog returns bool?, and both null and false are treated as a cancel.
        if (!(dialog.ShowDialog() ?? false))
            return null;
        return dialog.ResultProfile;
    }
}
