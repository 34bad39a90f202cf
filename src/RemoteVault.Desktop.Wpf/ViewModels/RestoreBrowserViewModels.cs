/*
 * Holds bindable data for a restore view: one class describes a restore source by local path and
 * remote location, and the other describes one browsed entry. The toolkit generates a public
 * property that raises change notifications for each [ObservableProperty] field, which is why both
 * classes are partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RemoteVault.Desktop.WPF.ViewModels;

public sealed partial class RestoreSourceOption : ObservableObject
{
    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _localPath = string.Empty;

    [ObservableProperty]
    private string _remoteSubfolder = string.Empty;

    [ObservableProperty]
    private string _remoteRoot = string.Empty;

    /// <summary>
    /// Starts as "folder" until a caller assigns another kind.
    /// </summary>
    [ObservableProperty]
    private string _sourceKind = "folder";
}

public sealed partial class RestoreBrowserItem : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _type = string.Empty;

    [ObservableProperty]
    private string _sizeDisplay = string.Empty;

    /// <summary>
    /// This is text rather than a date type, so it is stored and shown as it was formatted.
    /// </summary>
    [ObservableProperty]
    private string _modified = string.Empty;

    [ObservableProperty]
    private string _relativePath = string.Empty;

    /// <summary>
    /// Defaults to false, so an item counts as a non-directory unless this is set.
    /// </summary>
    [ObservableProperty]
    private bool _isDirectory;
}
