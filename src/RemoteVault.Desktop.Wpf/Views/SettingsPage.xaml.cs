/*
 * Code-behind for the settings page. It resolves services from App.Services, builds the view model
 * and binds to it. It also keeps SecretKeyBox and ViewModel.SecretKey in step by hand, since
 * PasswordBox.Password cannot be data-bound. Each async void handler catches its own exceptions
 * and shows the message in a status property instead.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RemoteVault.Core.Services;
using RemoteVault.Desktop.WPF.ViewModels;
using WinForms = System.Windows.Forms;

namespace RemoteVault.Desktop.WPF.Views;

public partial class SettingsPage : Page
{
    /// <summary>
    /// The connection test service is called by the page itself; the other services go only to the
    /// view model.
    /// </summary>
    private readonly IConnectionTestService _connectionTestService;

    public SettingsPageViewModel ViewModel { get; }

    public SettingsPage()
    {
        _connectionTestService = App.Services.GetRequiredService<IConnectionTestService>();
        // The constructor takes no parameters, so every dependency is resolved from App.Services
        // here.
        ViewModel = new SettingsPageViewModel(
            App.Services.GetRequiredService<IAppConfigStore>(),
            App.Services.GetRequiredService<IProviderCatalog>(),
            App.Services.GetRequiredService<IBackupSchedulingService>(),
            App.Services.GetRequiredService<IBackupStateStore>(),
            App.Services.GetRequiredService<IVersionCleanupService>(),
            App.Services.GetRequiredService<AppLaunchOptions>());

        // Set before InitializeComponent, so bindings created there find the view model right
        // away.
        DataContext = ViewModel;
        InitializeComponent();
        // Subscribed after InitializeComponent, because the handler reads SecretKeyBox, which
        // exists only from that point on.
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Loading waits for Loaded, and it runs again each time WPF raises Loaded for this page.
        Loaded += OnPageLoaded;
    }

    /// <summary>
    /// Nothing awaits an async void handler, so any load error must be caught here and shown in the
    /// footer.
    /// </summary>
    private async void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await ViewModel.LoadAsync();
            // The secret is copied into the PasswordBox after loading, because it cannot be bound.
            SecretKeyBox.Password = ViewModel.SecretKey;
        }
        catch (Exception ex)
        {
            ViewModel.FooterStatus = "Failed to load: " + ex.Message;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Updating only when the values differ stops a loop: setting Password triggers
        // OnSecretKeyChanged, which sets SecretKey again.
        if (e.PropertyName == nameof(SettingsPageViewModel.SecretKey) && SecretKeyBox.Password != ViewModel.SecretKey)
        {
            SecretKeyBox.Password = ViewModel.SecretKey;
        }
    }

    /// <summary>
    /// Copies each edit in SecretKeyBox into the view model.
    /// </summary>
    private void OnSecretKeyChanged(object sender, RoutedEventArgs e)
    {
        ViewModel.SecretKey = SecretKeyBox.Password;
    }

    private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the WinForms folder dialog, disposed by using. The description is shown as the
            // title, and creating new folders is turned off.
            using var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Select a folder to back up",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
            };

            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                // A folder is passed on only when the dialog returns OK; cancel changes nothing.
                ViewModel.AddFolderFromSelection(dialog.SelectedPath);
            }
        }
        catch (Exception ex)
        {
            ViewModel.FooterStatus = "Browse failed: " + ex.Message;
        }
    }

    private async void OnTestConnectionClick(object sender, RoutedEventArgs e)
    {
        try
        {
            ViewModel.FooterStatus = "Testing the connection...";
            // Tests the values currently on screen, which may be unsaved. A missing provider or
            // endpoint is sent as an empty string.
            var result = await _connectionTestService.TestAsync(
                ViewModel.SelectedProvider?.Id ?? string.Empty,
                ViewModel.BucketName,
                ViewModel.SelectedEndpoint?.Value ?? string.Empty,
                ViewModel.AccessKey,
                ViewModel.SecretKey,
                CancellationToken.None);

            ViewModel.FooterStatus = result.Message;
            // The dialog shows the message and detail, with an information icon on success and a
            // warning icon otherwise.
            MessageBox.Show(
                result.Message + Environment.NewLine + Environment.NewLine + result.Detail,
                "Test connection",
                MessageBoxButton.OK,
                result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // When an exception occurs, only the footer is updated; no dialog is shown.
            ViewModel.FooterStatus = "Connection test failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Both save buttons share SaveAsync, so they handle errors and refresh navigation the same
    /// way.
    /// </summary>
    private async void OnSaveClick(object sender, RoutedEventArgs e) =>
        await SaveAsync(() => ViewModel.SaveToDiskAsync());

    private async void OnSaveDatabaseSettingsClick(object sender, RoutedEventArgs e) =>
        await SaveAsync(() => ViewModel.SaveDatabaseFeaturePreferenceAsync());

    // After either save the main window's Database item follows the database backups setting.
    private async Task SaveAsync(Func<Task> save)
    {
        try
        {
            await save();
            // Runs only after a successful save. It is skipped when no main window instance
            // exists.
            App.MainWindowInstance?.SetDatabaseNavigationVisibility(ViewModel.EnableDatabaseBackups);
        }
        catch (Exception ex)
        {
            ViewModel.FooterStatus = "Save failed: " + ex.Message;
        }
    }

    private async void OnCleanOldVersionsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stops without previewing or asking when TryGetCleanupKeep returns false.
            if (!ViewModel.TryGetCleanupKeep(out var keep))
            {
                return;
            }

            // The preview runs first. A failed preview, or one with nothing to delete, ends here
            // without a dialog.
            var preview = await ViewModel.PreviewCleanupAsync(keep);
            if (!preview.IsSuccess || preview.VersionsDeleted == 0)
            {
                return;
            }

            // Example text with keep 3: "Delete 12 old version(s) across 5 file(s), freeing …?",
            // followed by a note that the newest 3 versions of each file are kept.
            var confirm = MessageBox.Show(
                $"Delete {preview.VersionsDeleted} old version(s) across {preview.FilesExamined} file(s), freeing {SettingsPageViewModel.FormatSize(preview.BytesFreed)}?{Environment.NewLine}{Environment.NewLine}The newest {keep} version(s) of each file are kept. This cannot be undone.",
                "Clean old versions",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Only Yes runs the cleanup, using the same keep value as the preview.
            if (confirm == MessageBoxResult.Yes)
            {
                await ViewModel.RunCleanupAsync(keep);
            }
        }
        catch (Exception ex)
        {
            // Cleanup errors go to CleanupStatus, not FooterStatus.
            ViewModel.CleanupStatus = "Cleanup failed: " + ex.Message;
        }
    }
}
