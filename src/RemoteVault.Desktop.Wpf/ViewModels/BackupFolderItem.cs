/*
 * Bindable pair of a local path and a remote subfolder, both starting empty, with generated change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RemoteVault.Desktop.WPF.ViewModels;

public sealed partial class BackupFolderItem : ObservableObject
{
    [ObservableProperty]
    private string _localPath = string.Empty;

    [ObservableProperty]
    private string _remoteSubfolder = string.Empty;
}
