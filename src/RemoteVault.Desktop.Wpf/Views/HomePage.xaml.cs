/*
 * Code-behind for the home page: it builds its view model from app services and loads it once the
 * page has loaded. A JSON parse failure during that load resets the operation history store and
 * loads again. A history problem reported by the view model asks the user whether to recreate the
 * file, and the main window is closed if they decline. The buttons navigate the main window.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RemoteVault.Core.Services;
using RemoteVault.Desktop.WPF.ViewModels;

namespace RemoteVault.Desktop.WPF.Views;

public partial class HomePage : Page
{
    public HomePageViewModel ViewModel { get; }

    public HomePage()
    {
        ViewModel = new HomePageViewModel(
            App.Services.GetRequiredService<IAppStateService>(),
            App.Services.GetRequiredService<IOperationHistoryStore>(),
            App.Services.GetRequiredService<IAppConfigStore>());

        // Set before InitializeComponent so bindings resolve against the view model from the
        // start.
        DataContext = ViewModel;
        InitializeComponent();
        Loaded += OnPageLoaded;
    }

    private async void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await ViewModel.LoadAsync();
        }
        catch (JsonException)
        {
            await App.Services.GetRequiredService<IOperationHistoryStore>().ResetAsync();
            await ViewModel.LoadAsync();
            return;
        }
        catch (Exception ex) when (ex.Message.Contains("JSON tokens", StringComparison.OrdinalIgnoreCase))
        {
            await App.Services.GetRequiredService<IOperationHistoryStore>().ResetAsync();
            await ViewModel.LoadAsync();
            return;
        }

        // Reached only after a load that threw nothing; the recovery prompt covers problems the
        // view model reports instead of throwing.
        if (ViewModel.PendingHistoryRecovery is { } recovery)
        {
            var resetResult = System.Windows.MessageBox.Show(
                $"{recovery.RecoveryMessage}{Environment.NewLine}{Environment.NewLine}File: {recovery.RecoveryFilePath}{Environment.NewLine}{Environment.NewLine}You can recreate the file now to continue.",
                "Recent activity file issue",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning);

            if (resetResult == System.Windows.MessageBoxResult.OK)
            {
                await App.Services.GetRequiredService<IOperationHistoryStore>().ResetAsync();
                await ViewModel.LoadAsync();
            }
            else
            {
                App.MainWindowInstance?.Close();
            }
        }
    }

    private void OnHeroActionClick(object sender, RoutedEventArgs e)
    {
        // A configured app goes to backups with the extra true argument; otherwise the user is
        // sent to settings first.
        if (ViewModel.IsConfigured)
        {
            App.MainWindowInstance?.NavigateTo("backups", true);
        }
        else
        {
            App.MainWindowInstance?.NavigateTo("settings");
        }
    }

    private void OnOpenRestoreClick(object sender, RoutedEventArgs e)
    {
        App.MainWindowInstance?.NavigateTo("restore");
    }
}
