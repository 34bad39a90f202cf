/*
 * Holds the editable text fields and a selection flag for one backup source row, and the toolkit
 * generates a property for each field that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RemoteVault.Desktop.WPF.ViewModels;

public sealed partial class BackupSourceStatusItem : ObservableObject
{
    [ObservableProperty]
    private string _localFolder = string.Empty;

    [ObservableProperty]
    private string _remotePath = string.Empty;

    [ObservableProperty]
    private string _result = string.Empty;

    [ObservableProperty]
    private string _filesChanged = string.Empty;

    [ObservableProperty]
    private bool _isSelected;
}
