/*
 * A modal WPF dialog that creates or edits a database backup profile. The constructor copies the
 * existing profile, or a new default one, into the controls and remembers its database names as a
 * case-insensitive preselection. Discovery asks the backup service for the server's databases and
 * fills the list box. It reselects the preselected names, or every entry when none match. List
 * selection is then copied into the database text box, which is what Save reads. Save checks port,
 * kept full sets, the database list and required fields before it builds ResultProfile and closes
 * with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RemoteVault.Core.Services;
using RemoteVault.Desktop.WPF.ViewModels;

namespace RemoteVault.Desktop.WPF.Views;

public partial class DatabaseProfileEditorDialog : Window
{
    private readonly IDatabaseBackupService _databaseBackupService;
    private readonly string _configPath;
    /// <summary>
    /// Null means add mode. Otherwise its ProfileId is reused by discovery and Save, so the edited
    /// profile keeps its identity.
    /// </summary>
    private readonly DatabaseBackupProfileItem? _existing;
    /// <summary>
    /// Names from the initial profile, compared ignoring case; they only decide which discovered
    /// entries start selected.
    /// </summary>
    private readonly HashSet<string> _preselectedDatabases;
    /// <summary>
    /// Type selected before the latest combo change, so the port handler can tell whether the port
    /// still holds that type's default.
    /// </summary>
    private string _lastSelectedDbType = "mssql";
    /// <summary>
    /// True while code changes the list selection in bulk, so each SelectionChanged it raises does
    /// not rewrite the text box; one sync runs afterward instead.
    /// </summary>
    private bool _syncingSelection;
    public DatabaseBackupProfileItem? ResultProfile { get; private set; }

    public DatabaseProfileEditorDialog(
        DatabaseBackupProfileItem? existing,
        IDatabaseBackupService databaseBackupService,
        string configPath)
    {
        _existing = existing;
        _databaseBackupService = databaseBackupService;
        _configPath = configPath;
        InitializeComponent();

        Title = existing is null ? "Add database" : "Edit database";
        // Working from a clone means the caller's item is never modified; edits only leave the
        // dialog through ResultProfile.
        var initial = existing?.Clone() ?? new DatabaseBackupProfileItem();
        _preselectedDatabases = DatabaseBackupProfileItem.ParseDatabases(initial.DatabaseListText)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        _lastSelectedDbType = initial.DatabaseType;
        NameBox.Text = initial.ProfileName;
        HostBox.Text = initial.Host;
        PortBox.Text = initial.Port.ToString();
        UsernameBox.Text = initial.Username;
        PasswordBox.Password = initial.Password;
        InstanceBox.Text = initial.Instance;
        KeepChainsBox.Text = initial.KeepFullChains.ToString();
        DiffEnabledBox.IsChecked = initial.DiffEnabled;
        DatabasesTextBox.Text = initial.DatabaseListText;

        foreach (ComboBoxItem item in TypeBox.Items)
        {
            if (string.Equals(item.Content?.ToString(), initial.DatabaseType, StringComparison.OrdinalIgnoreCase))
            {
                TypeBox.SelectedItem = item;
                break;
            }
        }

        // A stored type that matches no item, such as an empty one, falls back to the first entry.
        if (TypeBox.SelectedItem is null)
        {
            TypeBox.SelectedIndex = 0;
        }

        DiscoveryStatusText.Text = _preselectedDatabases.Count > 0
            ? $"{_preselectedDatabases.Count} database(s) currently selected."
            : "Enter databases below or use Discover to scan from the server.";
        UpdateTypeSpecificFieldVisibility();

        // With no discovery yet, the list holds only the saved names, all of them selected, so the
        // sync rewrites the text box as those names sorted, deduplicated and one per line.
        if (_preselectedDatabases.Count > 0)
        {
            ApplyDiscoveredDatabases(_preselectedDatabases);
        }
    }

    /// <summary>
    /// Falls back to "mssql" when nothing is selected or the item has no content.
    /// </summary>
    private string GetSelectedDbType() =>
        (TypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "mssql";

    private void OnTypeBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var dbType = GetSelectedDbType();
        var defaultPort = DatabaseBackupProfileItem.DefaultPortFor(dbType);

        // Auto-update port when type changes, but only if port is currently default for previous type or empty
        if (int.TryParse(PortBox.Text, out var currentPort))
        {
            // A port still equal to the previous type's default follows the new type's default. A
            // custom number, or non-numeric text that is not blank, is left as typed.
            if (currentPort == DatabaseBackupProfileItem.DefaultPortFor(_lastSelectedDbType))
            {
                PortBox.Text = defaultPort.ToString();
            }
        }
        else if (string.IsNullOrWhiteSpace(PortBox.Text))
        {
            PortBox.Text = defaultPort.ToString();
        }

        _lastSelectedDbType = dbType;
        UpdateTypeSpecificFieldVisibility();
    }

    /// <summary>
    /// Instance and the differential toggle apply only to mssql. Unchecking the toggle stops a
    /// hidden checked state from lingering, and Save also requires mssql for DiffEnabled.
    /// </summary>
    private void UpdateTypeSpecificFieldVisibility()
    {
        var dbType = GetSelectedDbType();
        var isMsSql = string.Equals(dbType, "mssql", StringComparison.OrdinalIgnoreCase);
        
        InstanceBox.Visibility = isMsSql ? Visibility.Visible : Visibility.Collapsed;
        InstanceLabel.Visibility = isMsSql ? Visibility.Visible : Visibility.Collapsed;
        
        // Hide and clear the Diff toggle for non-MSSQL
        DiffEnabledBox.Visibility = isMsSql ? Visibility.Visible : Visibility.Collapsed;
        if (!isMsSql)
        {
            DiffEnabledBox.IsChecked = false;
        }
    }

    private void OnDatabasesListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSelection)
        {
            return;
        }

        SyncDatabaseTextFromSelection();
    }

    private void OnDatabasesTextBoxChanged(object sender, TextChangedEventArgs e)
    {
    }

    /// <summary>
    /// When the list has items but none are selected, the text box is cleared, so Save then fails
    /// its at-least-one-database check. With an empty list, typed text is left untouched.
    /// </summary>
    private void SyncDatabaseTextFromSelection()
    {
        var selected = DatabasesListBox.SelectedItems
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (selected.Count > 0)
        {
            DatabasesTextBox.Text = string.Join(Environment.NewLine, selected);
            DiscoveryStatusText.Text = $"{selected.Count} database(s) selected.";
            return;
        }

        if (DatabasesListBox.Items.Count > 0)
        {
            DatabasesTextBox.Text = string.Empty;
            DiscoveryStatusText.Text = "No databases selected from the discovered list.";
        }
    }

    /// <summary>
    /// Blank names are dropped, case-insensitive duplicates removed, and the rest sorted. Example:
    /// preselected {Sales}, names [sales, HR, ""] give list [HR, sales] with only sales selected;
    /// if nothing had matched, both would be selected.
    /// </summary>
    private void ApplyDiscoveredDatabases(IEnumerable<string> names)
    {
        _syncingSelection = true;

        var discovered = names
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        DatabasesListBox.ItemsSource = discovered;
        DatabasesListBox.SelectedItems.Clear();

        foreach (var item in discovered)
        {
            if (_preselectedDatabases.Contains(item))
            {
                DatabasesListBox.SelectedItems.Add(item);
            }
        }

        if (DatabasesListBox.SelectedItems.Count == 0 && discovered.Count > 0)
        {
            foreach (var item in discovered)
            {
                DatabasesListBox.SelectedItems.Add(item);
            }
        }

        // The guard is reset before the single sync so that sync actually writes the text box and
        // status.
        _syncingSelection = false;
        SyncDatabaseTextFromSelection();
    }

    /// <summary>
    /// An async void handler, so every failure is caught here and shown in ValidationText rather
    /// than thrown.
    /// </summary>
    private async void OnDiscoverClick(object sender, RoutedEventArgs e)
    {
        ValidationText.Visibility = Visibility.Collapsed;
        DiscoveryStatusText.Text = "Discovering databases...";
        DiscoverButton.IsEnabled = false;

        try
        {
            // Discovery does not require valid input: a blank name becomes "tmp" and an unparsable
            // port becomes 0.
            var payload = new DatabaseBackupProfilePayload
            {
                ProfileId = _existing?.ProfileId ?? Guid.NewGuid().ToString(),
                Name = string.IsNullOrWhiteSpace(NameBox.Text) ? "tmp" : NameBox.Text.Trim(),
                DbType = GetSelectedDbType(),
                Host = HostBox.Text.Trim(),
                Port = int.TryParse(PortBox.Text.Trim(), out var port) ? port : 0,
                Username = UsernameBox.Text.Trim(),
                Password = PasswordBox.Password,
                Instance = string.Equals(GetSelectedDbType(), "mssql", StringComparison.OrdinalIgnoreCase) ? InstanceBox.Text.Trim() : string.Empty
            };

            // No cancellation is possible from the dialog; the button stays disabled until finally
            // re-enables it.
            var result = await _databaseBackupService.DiscoverDatabasesAsync(_configPath, payload, CancellationToken.None);
            // On failure the service's message is shown and the current list and selection are
            // kept.
            if (!result.IsSuccess)
            {
                ValidationText.Text = result.Message;
                ValidationText.Visibility = Visibility.Visible;
                DiscoveryStatusText.Text = "Database discovery failed.";
                return;
            }

            ApplyDiscoveredDatabases(result.Databases);
            // Overwrites the selection count the sync just wrote with the discovery count.
            DiscoveryStatusText.Text = result.Databases.Count == 0
                ? "No databases were returned by the server."
                : $"Discovered {result.Databases.Count} database(s).";
        }
        catch (Exception ex)
        {
            ValidationText.Text = ex.Message;
            ValidationText.Visibility = Visibility.Visible;
            DiscoveryStatusText.Text = "Database discovery failed.";
        }
        finally
        {
            DiscoverButton.IsEnabled = true;
        }
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        // Suppresses one text rewrite per added item; the single sync below covers them all.
        _syncingSelection = true;
        DatabasesListBox.SelectedItems.Clear();
        foreach (var item in DatabasesListBox.Items.Cast<string>())
        {
            DatabasesListBox.SelectedItems.Add(item);
        }
        _syncingSelection = false;
        SyncDatabaseTextFromSelection();
    }

    private void OnSelectNoneClick(object sender, RoutedEventArgs e)
    {
        DatabasesListBox.SelectedItems.Clear();
        // Called explicitly so the text box and status update even when the selection was already
        // empty.
        SyncDatabaseTextFromSelection();
    }

    /// <summary>
    /// Checks stop at the first failure. Username is required only for non-mssql types, and
    /// database names come from the text box, not the list.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        ValidationText.Text = string.Empty;
        ValidationText.Visibility = Visibility.Collapsed;

        if (!int.TryParse(PortBox.Text.Trim(), out var port) || port <= 0 || port > 65535)
        {
            ShowError("Port must be a number between 1 and 65535.");
            return;
        }

        if (!int.TryParse(KeepChainsBox.Text.Trim(), out var keepChains) || keepChains < 1)
        {
            ShowError("Full sets kept must be at least 1.");
            return;
        }

        // The result replaces the typed text on save, so the stored list is newline-joined in
        // parsed form.
        var databases = DatabaseBackupProfileItem.ParseDatabases(DatabasesTextBox.Text);
        if (databases.Count == 0)
        {
            ShowError("Please enter at least one database name.");
            return;
        }

        var dbType = GetSelectedDbType();
        var isMsSql = string.Equals(dbType, "mssql", StringComparison.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(NameBox.Text) || string.IsNullOrWhiteSpace(HostBox.Text) || (!isMsSql && string.IsNullOrWhiteSpace(UsernameBox.Text)))
        {
            ShowError(isMsSql
                ? "Profile name and host are required."
                : "Profile name, host, and username are required.");
            return;
        }

        ResultProfile = new DatabaseBackupProfileItem
        {
            ProfileId = _existing?.ProfileId ?? Guid.NewGuid().ToString(),
            ProfileName = NameBox.Text.Trim(),
            DatabaseType = dbType,
            Host = HostBox.Text.Trim(),
            Port = port,
            Username = UsernameBox.Text.Trim(),
            Password = PasswordBox.Password,
            Instance = isMsSql ? InstanceBox.Text.Trim() : string.Empty,
            DatabaseListText = string.Join(Environment.NewLine, databases),
            KeepFullChains = keepChains,
            DiffEnabled = (DiffEnabledBox.IsChecked ?? false) && isMsSql
        };

        // Setting DialogResult closes a window opened with ShowDialog and returns this value to
        // the caller.
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowError(string message)
    {
        ValidationText.Text = message;
        ValidationText.Visibility = Visibility.Visible;
    }
}
