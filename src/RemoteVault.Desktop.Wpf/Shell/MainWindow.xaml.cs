/*
 * Hosts the app's navigation list and content frame: choosing a list item shows a fresh page for
 * that item's tag and asks the shell view model to refresh its status. At construction it binds
 * the view model, shows the assembly version, starts loading config to show or hide the database
 * entry, and opens on the home page. NavigateTo selects an item by tag and can pass a one-shot
 * flag that is consumed when the backups page is built.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using RemoteVault.Core.Services;
using RemoteVault.Desktop.WPF.ViewModels;
using RemoteVault.Desktop.WPF.Views;

namespace RemoteVault.Desktop.WPF.Shell;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set by NavigateTo and reset as soon as a backups page is built, so a later plain selection
    /// of the backups item starts no full backup.
    /// </summary>
    private bool _startFullBackupOnNavigate;

    public ShellViewModel ViewModel { get; }

    public MainWindow(ShellViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        Loaded += (_, _) => ViewModel.RefreshCommand.Execute(null);
        TrySetWindowIcon();

        var buildVersion = typeof(MainWindow).Assembly.GetName().Version;
        VersionText.Text = buildVersion is null ? string.Empty : $"Version {buildVersion.ToString(3)}";

        // Not awaited: the constructor carries on, and the database item's visibility is set once
        // the config load completes.
        _ = RefreshDatabaseNavigationVisibilityAsync();

        NavListBox.SelectedIndex = 0;
        ContentFrame.Navigate(new HomePage());
    }

    private void TrySetWindowIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Branding", "RemoteVault.ico");
            // The icon is set only when the file exists; any other failure is caught below.
            if (File.Exists(iconPath))
            {
                Icon = BitmapFrame.Create(new Uri(iconPath));
            }
        }
        catch
        {
            // Keep startup resilient when optional branding assets are missing.
        }
    }

    public async Task RefreshDatabaseNavigationVisibilityAsync()
    {
        var configStore = App.Services.GetService<IAppConfigStore>();
        // A missing store or a null config counts as database backups disabled.
        var config = configStore is null ? null : await configStore.LoadAsync();
        SetDatabaseNavigationVisibility(config?.EnableDatabaseBackups ?? false);
    }

    public void SetDatabaseNavigationVisibility(bool isEnabled)
    {
        DatabaseNavItem.Visibility = isEnabled ? Visibility.Visible : Visibility.Collapsed;

        if (isEnabled)
        {
            return;
        }

        // When the database item is hidden while its page is showing, fall back to the first item
        // and the home page.
        if (NavListBox.SelectedItem is ListBoxItem selectedItem &&
            string.Equals(selectedItem.Tag?.ToString(), "database", StringComparison.OrdinalIgnoreCase))
        {
            NavListBox.SelectedIndex = 0;
            ContentFrame.Navigate(new HomePage());
        }
    }

    public void NavigateTo(string tag, bool startFullBackup = false)
    {
        var item = NavListBox.Items.OfType<ListBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase));

        // Unknown tags and hidden items are ignored, and the flag is left untouched.
        if (item is null || item.Visibility != Visibility.Visible) return;

        _startFullBackupOnNavigate = startFullBackup;

        // Re-selecting the current item raises no SelectionChanged, so the handler is called
        // directly to rebuild the page and apply the flag.
        if (NavListBox.SelectedItem == item)
            OnNavSelectionChanged(NavListBox, null!);
        else
            NavListBox.SelectedItem = item;
    }

    private void OnNavSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        try
        {
            if (NavListBox.SelectedItem is not ListBoxItem item)
            {
                return;
            }

            ViewModel.RefreshCommand.Execute(null);
            // Tags match exactly here; any other tag leaves the frame as it is.
            switch (item.Tag?.ToString())
            {
                case "home":
                    ContentFrame.Navigate(new HomePage());
                    break;
                case "backups":
                    ContentFrame.Navigate(new BackupPage(_startFullBackupOnNavigate));
                    _startFullBackupOnNavigate = false;
                    break;
                case "restore":
                    ContentFrame.Navigate(new RestorePage());
                    break;
                case "database":
                    ContentFrame.Navigate(new DatabaseBackupsPage());
                    break;
                case "settings":
                    ContentFrame.Navigate(new SettingsPage());
                    break;
            }
        }
        catch
        {
        }
    }
}
