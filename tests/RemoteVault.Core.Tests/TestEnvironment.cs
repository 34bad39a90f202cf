using System.Runtime.CompilerServices;
using RemoteVault.Core.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteVault.Core.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temporary folder for the whole run,
/// and builds the core services the way App.ConfigureServices joins them.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// One root per run. The GUID keeps separate test runs from sharing folders.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "remotevault-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs before any test code, so XDG_DATA_HOME is set before LocalApplicationData is first
    /// resolved.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Path.Combine(Root, "appdata"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "appdata"));
    }

    /// <summary>Removes the app's own files so a test starts as on a new profile.</summary>
    public static void ResetAppData()
    {
        // Tests share this folder and the environment variables, which is why parallel runs are
        // turned off for the whole assembly.
        if (Directory.Exists(BackupStorageLayout.AppDataRootDirectory))
        {
            Directory.Delete(BackupStorageLayout.AppDataRootDirectory, recursive: true);
        }
    }

    public static string NewFolder(string name)
    {
        // The 8-character suffix lets tests ask for the same name more than once in a run.
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Each call makes new instances that work on the same files under the app data root.
    /// </summary>
    public static LocalConfigService ConfigStore() => new();

    public static BackupStateStore BackupStateStore() => new();

    public static OperationHistoryStore OperationHistoryStore() => new();

    public static AppStateService AppStateService() => new(ConfigStore(), BackupStateStore());
}
