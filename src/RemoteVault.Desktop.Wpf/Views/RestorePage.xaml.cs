/*
 * Code-behind for a WPF restore page. It pulls services from App.Services and builds a view model
 * that drives a remote file browser, then turns button clicks into RestoreOperationRequest objects
 * that the restore execution service runs. There are three commands: "restore_selected",
 * "restore_by_timestamp" and "restore_version". Each handler checks the selection and the
 * destination folder before building its request, awaits RunAsync and reports the outcome in a
 * MessageBox. Worker progress comes back through HandleWorkerEvent and is marshalled to the UI
 * thread into FooterMessage. Every async void handler catches its own exceptions and writes them
 * to the footer, so none escape to the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using RemoteVault.Core.Services;
using RemoteVault.Desktop.WPF.ViewModels;
using WinForms = System.Windows.Forms;

namespace RemoteVault.Desktop.WPF.Views
{
    public partial class RestorePage : Page
    {
        /// <summary>
        /// All three restore commands go through this service; the version catalog below is used
        /// only when listing earlier versions of one file.
        /// </summary>
        private readonly IRestoreExecutionService _restoreExecutionService;
        private readonly IVersionCatalogService _versionCatalogService;

        public RestorePageViewModel ViewModel { get; }

        public RestorePage()
        {
            _restoreExecutionService = App.Services.GetRequiredService<IRestoreExecutionService>();
            _versionCatalogService = App.Services.GetRequiredService<IVersionCatalogService>();

            // The view model receives the other services itself and owns browsing state, the
            // destination folder and the selected source.
            ViewModel = new RestorePageViewModel(
                App.Services.GetRequiredService<IAppConfigStore>(),
                App.Services.GetRequiredService<IRemoteBrowserService>(),
                App.Services.GetRequiredService<IDatabaseBackupService>());

            // DataContext is assigned before InitializeComponent so the XAML bindings resolve
            // against the view model as soon as they are created.
            DataContext = ViewModel;
            InitializeComponent();
            // Loading waits for Loaded. WPF can raise Loaded again when the page re-enters a
            // visual tree, so LoadAsync may run more than once.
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

        private void OnBrowseDestinationClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The WinForms folder picker is used here, and the using declaration disposes it
                // when the method returns.
                using var dialog = new WinForms.FolderBrowserDialog
                {
                    Description = "Select restore destination folder",
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true
                };

                // Cancelling the dialog leaves the current destination unchanged.
                if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                {
                    ViewModel.SetDestinationFolder(dialog.SelectedPath);
                }
            }
            catch (Exception ex)
            {
                ViewModel.FooterMessage = "Browse failed: " + ex.Message;
            }
        }

        private void OnDestinationModeChecked(object sender, RoutedEventArgs e)
        {
            // A Tag of "original" in any letter case selects original-location mode. Any other
            // Tag, including a missing one, passes false.
            if (sender is RadioButton radioButton)
            {
                ViewModel.SetDestinationMode(
                    string.Equals(radioButton.Tag?.ToString(), "original", StringComparison.OrdinalIgnoreCase));
            }
        }

        private async void OnBrowserItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // What opening the item does, and whether files are handled, is left to the view
                // model.
                await ViewModel.BrowseIntoSelectedItemAsync();
            }
            catch (Exception ex)
            {
                ViewModel.FooterMessage = "Navigation failed: " + ex.Message;
            }
        }

        private async void OnRestoreSelectedClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks run in a fixed order: selection, then destination, then task building.
                // The destination folder can therefore be created even when no valid task results.
                var selectedItems = GetSelectedBrowserItems();
                if (selectedItems.Count == 0)
                {
                    MessageBox.Show("Select at least one file or folder to restore.", "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (!EnsureDestinationExists("Restore"))
                {
                    return;
                }

                // The view model may drop selected items it cannot turn into tasks, so a non-empty
                // selection can still yield zero tasks.
                var tasks = ViewModel.BuildRestoreTasks(selectedItems);
                if (tasks.Count == 0)
                {
                    MessageBox.Show("No valid items were selected for restore.", "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                ViewModel.FooterMessage = $"Starting restore of {tasks.Count} item(s)...";

                // Unlike the other two commands, this request sets no DestinationRoot; it carries
                // only the view model's tasks and the config path.
                var request = new RestoreOperationRequest
                {
                    Command = "restore_selected",
                    ConfigPath = ViewModel.ConfigPath,
                    Tasks = tasks
                };

                // Progress events are routed to HandleWorkerEvent. Because CancellationToken.None
                // is passed, this page has no way to cancel a running restore.
                var result = await _restoreExecutionService.RunAsync(
                    request,
                    HandleWorkerEvent,
                    CancellationToken.None);

                MessageBox.Show(
                    result.IsSuccess
                        ? $"Restore completed successfully.\n\nSuccess: {result.SuccessCount}\nFailed: {result.FailedCount}\nTotal: {result.TotalCount}"
                        : "Restore finished with errors.\n\n" + result.Message,
                    "Restore",
                    MessageBoxButton.OK,
                    result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                ViewModel.FooterMessage = "Restore failed: " + ex.Message;
            }
        }

        private async void OnRestoreFolderByTimestampClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedItems = GetSelectedBrowserItems();
                if (selectedItems.Count == 0)
                {
                    MessageBox.Show("Select at least one folder or file first.", "Restore folder as of a date", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (!EnsureDestinationExists("Restore folder as of a date"))
                {
                    return;
                }

                // A null result means the timestamp dialog was cancelled or closed.
                var pickedDate = PromptForTimestamp();
                if (pickedDate == null)
                {
                    return;
                }

                // Without a base entry no source is selected, so the request could not say what to
                // restore from.
                var baseEntry = ViewModel.BuildCurrentBaseEntry();
                if (baseEntry == null)
                {
                    MessageBox.Show("No backup source is selected.", "Restore folder as of a date", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The selection is split into folder remote paths and individual file items, which
                // the request sends as separate lists.
                var selection = ViewModel.BuildTimestampSelection(selectedItems);

                // The cutoff is formatted with the invariant culture to whole seconds, with no
                // time zone. For example, a picked time of 14:30 becomes a string ending in
                // "T14:30:00".
                var request = new RestoreOperationRequest
                {
                    Command = "restore_by_timestamp",
                    ConfigPath = ViewModel.ConfigPath,
                    DestinationRoot = ViewModel.DestinationFolder,
                    CutoffTimestamp = pickedDate.Value.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                    FolderRemotes = selection.FolderRemotePaths,
                    FileItems = selection.FileItems,
                    BaseEntry = baseEntry
                };

                var result = await _restoreExecutionService.RunAsync(
                    request,
                    HandleWorkerEvent,
                    CancellationToken.None);

                MessageBox.Show(
                    result.IsSuccess
                        ? $"Restore completed successfully.\n\nSuccess: {result.SuccessCount}\nFailed: {result.FailedCount}\nTotal: {result.TotalCount}"
                        : "Restore finished with errors.\n\n" + result.Message,
                    "Restore folder as of a date",
                    MessageBoxButton.OK,
                    result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                ViewModel.FooterMessage = "Restore by timestamp failed: " + ex.Message;
            }
        }

        private async void OnShowVersionsClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var selected = GetSelectedBrowserItems();
                // Exactly one item must be selected, and it must not be a directory.
                if (selected.Count != 1 || selected[0].IsDirectory)
                {
                    MessageBox.Show("Select one file to see its earlier versions.", "Earlier versions", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The destination is checked before the slower version listing, so a missing
                // folder is caught first.
                if (!EnsureDestinationExists("Earlier versions"))
                {
                    return;
                }

                var selectedItem = selected[0];
                var config = ViewModel.StoredConfig;
                if (config == null)
                {
                    MessageBox.Show("Configuration is not loaded.", "Earlier versions", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                IReadOnlyList<RestoreVersionItem> versions;
                // This inner try shows a listing failure as an error box and stops, instead of
                // letting it reach the outer handler's footer message.
                try
                {
                    versions = await _versionCatalogService.ListVersionsAsync(
                        config, ViewModel.CurrentRemotePath, selectedItem.Name, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Earlier versions", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // When the catalog returns no versions, a single "Current" entry is built from the
                // browser item's own data, so the picker still has one choice.
                if (versions.Count == 0)
                {
                    versions = new[]
                    {
                        new RestoreVersionItem
                        {
                            Name = selectedItem.Name,
                            VersionName = "Current",
                            DateTime = selectedItem.Modified,
                            SizeKb = ParseSizeKb(selectedItem.SizeDisplay),
                            IsCurrent = true,
                            Kind = "s3"
                        }
                    };
                }

                // The picker is owned by the window that hosts this page, so it stays in front of
                // that window while modal.
                var dialog = new VersionPickerDialog(selectedItem.Name, versions)
                {
                    Owner = Window.GetWindow(this)
                };

                // A cancelled dialog, or one closed without a selection, restores nothing.
                if (dialog.ShowDialog() != true || dialog.SelectedVersion == null)
                {
                    return;
                }

                var version = dialog.SelectedVersion;
                // The request identifies the chosen version by name, id, date and current flag.
                // RootRemote is null when no source is selected.
                var request = new RestoreOperationRequest
                {
                    Command = "restore_version",
                    ConfigPath = ViewModel.ConfigPath,
                    ParentRemotePath = ViewModel.CurrentRemotePath,
                    FileName = selectedItem.Name,
                    DestinationRoot = ViewModel.DestinationFolder,
                    RootRemote = ViewModel.SelectedSource?.RemoteRoot,
                    VersionName = version.Name,
                    VersionId = version.VersionId,
                    DateTime = version.DateTime,
                    IsCurrent = version.IsCurrent
                };

                // No event callback is passed here, so a version restore updates no footer
                // progress.
                var result = await _restoreExecutionService.RunAsync(request, null, CancellationToken.None);

                MessageBox.Show(
                    result.IsSuccess
                        ? "Version restored to:\n" + (result.DestinationPath ?? ViewModel.DestinationFolder)
                        : result.Message,
                    "Earlier versions",
                    MessageBoxButton.OK,
                    result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                ViewModel.FooterMessage = "Versions failed: " + ex.Message;
            }
        }

        /// <summary>
        /// The list box's multi-selection is preferred. Only when it is empty does the view model's
        /// single selected item serve as a fallback, so the result holds zero, one or many items.
        /// </summary>
        private List<RestoreBrowserItem> GetSelectedBrowserItems()
        {
            var items = BrowserListBox.SelectedItems.OfType<RestoreBrowserItem>().ToList();

            if (items.Count == 0 && ViewModel.SelectedBrowserItem != null)
            {
                items.Add(ViewModel.SelectedBrowserItem);
            }

            return items;
        }

        private bool EnsureDestinationExists(string title)
        {
            // A null destination counts as empty. Trimming rejects whitespace-only input and
            // strips stray spaces before the existence check.
            var destination = (ViewModel.DestinationFolder ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(destination))
            {
                MessageBox.Show("Please choose a destination folder first.", title, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // A missing folder is created only after the user confirms. CreateDirectory also
            // creates missing parent folders, and any exception it throws is caught by the calling
            // handler.
            if (!Directory.Exists(destination))
            {
                var createResult = MessageBox.Show(
                    "Destination folder does not exist:\n" + destination + "\n\nCreate it?",
                    title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (createResult != MessageBoxResult.Yes)
                {
                    return false;
                }

                Directory.CreateDirectory(destination);
            }

            return true;
        }

        private static DateTime? PromptForTimestamp()
        {
            // The method is static, so the dialog is owned by the application's main window rather
            // than the page's own window.
            var dialog = new TimestampPickerDialog
            {
                Owner = Application.Current.MainWindow
            };

            return dialog.ShowDialog() == true
                ? dialog.SelectedDateTime
                : null;
        }

        /// <summary>
        /// The worker may call back from another thread. Dispatcher.Invoke runs the update on the
        /// UI thread and blocks that caller until the footer is set. Rules are checked in order and
        /// the first match wins; a "status" event with a blank Remote falls through, and
        /// unrecognised events leave the footer unchanged.
        /// </summary>
        private void HandleWorkerEvent(RestoreWorkerEvent workerEvent)
        {
            Dispatcher.Invoke(() =>
            {
                if (workerEvent.EventName == "status" && !string.IsNullOrWhiteSpace(workerEvent.Payload.Remote))
                {
                    // For example, Index 2 and Total 5 read "Restoring 2/5: " followed by the
                    // remote path.
                    ViewModel.FooterMessage =
                        $"Restoring {workerEvent.Payload.Index}/{workerEvent.Payload.Total}: {workerEvent.Payload.Remote}";
                    return;
                }

                if (workerEvent.EventName == "rclone_stats" && !string.IsNullOrWhiteSpace(workerEvent.Payload.Line))
                {
                    ViewModel.FooterMessage = workerEvent.Payload.Line;
                    return;
                }

                if (workerEvent.EventName == "fatal" && !string.IsNullOrWhiteSpace(workerEvent.Message))
                {
                    ViewModel.FooterMessage = workerEvent.Message;
                    return;
                }

                if (workerEvent.EventName == "completed")
                {
                    ViewModel.FooterMessage =
                        $"Completed. Success: {workerEvent.Success}, Failed: {workerEvent.Failed}, Total: {workerEvent.Total}";
                }
            });
        }

        /// <summary>
        /// Text before the first dot is parsed as an integer; blank input gives null.
        /// </summary>
        private static int? ParseSizeKb(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Split with a limit of 2 keeps only the part before the first dot, so "1234.56"
            // becomes "1234".
            var normalized = value.Split('.', 2)[0];
            // int.TryParse with default styles accepts surrounding whitespace but rejects unit
            // suffixes and thousands separators, so "12 KB" and "1,234" both give null.
            return int.TryParse(normalized, out var result) ? result : null;
        }
    }
}
