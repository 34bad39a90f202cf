/*
 * Editable, change-notifying copy of one database backup profile for the UI. ObservableProperty
 * generates the public properties from the fields. ToPayload and FromPayload convert to and from
 * the stored payload, and the database list is edited as free text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RemoteVault.Core.Services;

namespace RemoteVault.Desktop.WPF.ViewModels;

public sealed partial class DatabaseBackupProfileItem : ObservableObject
{
    /// <summary>
    /// A new item gets a fresh GUID; FromPayload overwrites it with the stored id.
    /// </summary>
    [ObservableProperty]
    private string _profileId = Guid.NewGuid().ToString();

    [ObservableProperty]
    private string _profileName = string.Empty;

    [ObservableProperty]
    private string _databaseType = "mssql";

    [ObservableProperty]
    private string _host = "localhost";

    /// <summary>
    /// The starting port matches the default type, mssql.
    /// </summary>
    [ObservableProperty]
    private int _port = DefaultPortFor("mssql");

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _instance = string.Empty;

    /// <summary>
    /// Database names are edited as text and only become a list in ToPayload.
    /// </summary>
    [ObservableProperty]
    private string _databaseListText = string.Empty;

    [ObservableProperty]
    private int _keepFullChains = 4;

    [ObservableProperty]
    private bool _diffEnabled;

    /// <summary>
    /// Clone goes through the payload, so the copy keeps the same ProfileId and gets a cleaned-up
    /// database list.
    /// </summary>
    public DatabaseBackupProfileItem Clone() => FromPayload(ToPayload());

    public static DatabaseBackupProfileItem FromPayload(DatabaseBackupProfilePayload payload) => new()
    {
        ProfileId = payload.ProfileId,
        ProfileName = payload.Name,
        DatabaseType = payload.DbType,
        Host = payload.Host,
        Port = payload.Port,
        Username = payload.Username,
        Password = payload.Password,
        Instance = payload.Instance,
        DatabaseListText = string.Join(Environment.NewLine, payload.Databases),
        KeepFullChains = payload.KeepFullChains,
        DiffEnabled = payload.DiffEnabled
    };

    public DatabaseBackupProfilePayload ToPayload() => new()
    {
        ProfileId = ProfileId,
        Name = ProfileName,
        DbType = DatabaseType,
        Host = Host,
        Port = Port,
        Username = Username,
        Password = Password,
        Instance = Instance,
        Databases = ParseDatabases(DatabaseListText),
        KeepFullChains = KeepFullChains,
        DiffEnabled = DiffEnabled
    };

    /// <summary>
    /// Splits on line breaks, commas and semicolons, drops blanks and case-insensitive duplicates,
    /// and keeps the first spelling. Example: "master, Sales\r\nsales;;" gives ["master", "Sales"].
    /// Null input gives an empty list.
    /// </summary>
    public static List<string> ParseDatabases(string? text) =>
        (text ?? string.Empty)
            .Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Delegates to NativeDatabaseBackupService.GetDefaultPort.
    /// </summary>
    public static int DefaultPortFor(string? dbType) => NativeDatabaseBackupService.GetDefaultPort(dbType);
}
