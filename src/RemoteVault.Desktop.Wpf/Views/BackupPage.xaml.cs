/*
 * Hosts the backup view by building its view model from services in App.Services and binding it as
 * DataContext. On Loaded the view model loads its data. When constructed with startFullBackup, the
 * page also runs the full-backup command once, if allowed. Load failures show in the footer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RemoteVault.Core.Services;
using RemoteVault.Desktop.WPF.ViewModels;

namespace RemoteVault.Desktop.WPF.Views
{
    public partial class BackupPage : Page
    {
        public BackupPageViewModel ViewModel { get; }
        /// <summary>
        /// Cleared on first use, so a later Loaded event does not start another backup.
        /// </summary>
        private bool _startFullBackupWhenLoaded;

        public BackupPage(bool startFullBackup = false)
        {
            _startFullBackupWhenLoaded = startFullBackup;
            ViewModel = new BackupPageViewModel(
                App.Services.GetRequiredService<IAppConfigStore>(),
                App.Services.GetRequiredService<IBackupExecutionService>(),
                App.Services.GetRequiredService<IBackupStateStore>(),
                App.Services.GetRequiredService<AppLaunchOptions>());
            DataContext = ViewModel;

            InitializeComponent();

            Loaded += OnPageLoaded;
        }

        private async void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.LoadAsync();
                if (_startFullBackupWhenLoaded)
                {
                    _startFullBackupWhenLoaded = false;
                    // Both the view model flag and the command's CanExecute must allow the run.
                    // Otherwise the request is silently dropped.
                    if (ViewModel.CanTriggerFullBackup
                        && ViewModel.RunFullBackupNowCommand.CanExecute(null))
                    {
                        ViewModel.RunFullBackupNowCommand.Execute(null);
                    }
                }
            }
            catch (Exception ex)
            {
                // The handler is async void, so catching here keeps the exception from reaching
                // the dispatcher.
                ViewModel.FooterMessage = "Failed to load: " + ex.Message;
            }
        }
    }
}
