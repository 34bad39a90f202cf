/*
 * Modal list of restore versions for one file. SelectedVersion is set only when OK is pressed with
 * an item selected.
 */
using System.Windows;
using RemoteVault.Core.Services;

namespace RemoteVault.Desktop.WPF.Views;

public partial class VersionPickerDialog : Window
{
    public RestoreVersionItem? SelectedVersion { get; private set; }

    public VersionPickerDialog(string fileName, IReadOnlyList<RestoreVersionItem> versions)
    {
        InitializeComponent();
        HeaderText.Text = $"Versions of {fileName}. Choose one to restore.";
        VersionsList.ItemsSource = versions;
        // The first version is preselected. An empty list leaves nothing selected, so OK does
        // nothing.
        VersionsList.SelectedIndex = versions.Count > 0 ? 0 : -1;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // With no selection, OK leaves the dialog open and SelectedVersion stays null.
        if (VersionsList.SelectedItem is not RestoreVersionItem version)
        {
            return;
        }

        SelectedVersion = version;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
