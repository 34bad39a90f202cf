/*
 * Starts the desktop application by repairing or migrating the JSON state files on disk and then
 * building a singleton service container. The container's launch options come from the trimmed,
 * lower-cased command line. If a scheduled-backup flag or the clean-old-versions flag is present,
 * the matching service runs on a thread-pool task and the process exits with that service's exit
 * code, without showing a window. Otherwise the main window is shown and a background pass repairs
 * scheduled task actions. Services is the shared static container that pages resolve their
 * dependencies from, so ConfigureServices must run before any of them is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RemoteVault.Core.Services;

namespace RemoteVault.Desktop.WPF
{
    public partial class App : Application
    {
        /// <summary>
        /// Assigned once in OnStartup. Code that reads it before then gets null despite the
        /// null-forgiving initializer.
        /// </summary>
        public static IServiceProvider Services { get; private set; } = null!;
        public static Shell.MainWindow MainWindowInstance { get; private set; } = null!;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The files are checked before the container is built, so stores resolved later read
            // content that is already migrated or repaired.
            EnsureStartupJsonFilesAreUsable();
            Services = ConfigureServices();

            var launchOptions = Services.GetRequiredService<AppLaunchOptions>();
            // Any of the four scheduled flags takes priority over both --clean-old-versions and
            // the UI. When several scheduled flags are set, ExecuteScheduledRunAsync picks the
            // files backup first.
            if (launchOptions.RunScheduledBackup
                || launchOptions.RunScheduledDatabaseBackup
                || launchOptions.RunScheduledDatabaseFullBackup
                || launchOptions.RunScheduledDatabaseDiffBackup)
            {
                // Task.Run moves the async work off the UI thread, so blocking on GetResult cannot
                // deadlock on the WPF dispatcher's synchronization context.
                var exitCode = Task.Run(() => ExecuteScheduledRunAsync(launchOptions)).GetAwaiter().GetResult();
                // Environment.Exit ends the process with the service's exit code, which is what
                // the scheduler records.
                Environment.Exit(exitCode);
                return;
            }

            if (launchOptions.RunCleanOldVersions)
            {
                // Keep is null when no argument follows the flag or the value is not an integer,
                // as in "--clean-old-versions abc". The 5-100 range shown in the message is not
                // checked here.
                if (launchOptions.CleanOldVersionsKeep is not { } count)
                {
                    // The dialog appears only in an interactive session. Without UI, exit code -4
                    // alone reports the missing count.
                    if (Environment.UserInteractive)
                    {
                        MessageBox.Show(
                            "--clean-old-versions requires the number of versions to keep per file (5-100).\n\nExample: RemoteVault.exe --clean-old-versions 10",
                            "Remote Vault",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    Environment.Exit(-4);
                    return;
                }
                var exitCode = Task.Run(() => ExecuteCleanOldVersionsAsync(count)).GetAwaiter().GetResult();
                Environment.Exit(exitCode);
                return;
            }

            MainWindowInstance = Services.GetRequiredService<Shell.MainWindow>();
            MainWindowInstance.Show();
            // Not awaited, because the window is already shown and the repair swallows its own
            // exceptions.
            _ = RepairScheduledTaskActionsAsync();
        }

        /// <summary>
        /// Loads the stored config and asks the scheduling service to repair registered task
        /// actions against the current config path. A null config skips the repair.
        /// </summary>
        private static async Task RepairScheduledTaskActionsAsync()
        {
            try
            {
                var configStore = Services.GetRequiredService<IAppConfigStore>();
                var config = await configStore.LoadAsync();
                if (config == null)
                {
                    return;
                }

                await Services.GetRequiredService<IBackupSchedulingService>()
                    .RepairTaskActionsAsync(config, configStore.ConfigPath);
            }
            catch
            {
                // Startup repair is best-effort; it must never block the main UI.
            }
        }

        private static IServiceProvider ConfigureServices()
        {
            var services = new ServiceCollection();
            // Trimming and lower-casing make flag matching case-insensitive. The keep-count value
            // is lower-cased as well, which does not affect integer parsing.
            var commandLineArgs = Environment.GetCommandLineArgs()
                .Select(a => a.Trim().ToLowerInvariant())
                .ToArray();

            var (runCleanOldVersions, cleanOldVersionsKeep) = ParseCleanOldVersions(commandLineArgs);
            // Each flag accepts the --, / and - prefix forms and is set if it appears anywhere in
            // the arguments.
            var launchOptions = new AppLaunchOptions
            {
                IsConfigMode = commandLineArgs.Any(a => a is "--config" or "/config" or "-config"),
                IsDatabaseConfigMode = commandLineArgs.Any(a => a is "--configbackup" or "/configbackup" or "-configbackup"),
                RunScheduledBackup = commandLineArgs.Any(a => a is "--run-scheduled-backup" or "/run-scheduled-backup" or "-run-scheduled-backup"),
                RunScheduledDatabaseBackup = commandLineArgs.Any(a => a is "--run-scheduled-db-backup" or "/run-scheduled-db-backup" or "-run-scheduled-db-backup"),
                RunScheduledDatabaseFullBackup = commandLineArgs.Any(a => a is "--run-scheduled-db-full-backup" or "/run-scheduled-db-full-backup" or "-run-scheduled-db-full-backup"),
                RunScheduledDatabaseDiffBackup = commandLineArgs.Any(a => a is "--run-scheduled-db-diff-backup" or "/run-scheduled-db-diff-backup" or "-run-scheduled-db-diff-backup"),
                RunCleanOldVersions = runCleanOldVersions,
                CleanOldVersionsKeep = cleanOldVersionsKeep,
            };

            // Every registration is a singleton, so the UI and the scheduled runs share one
            // instance of each store for the life of the process.
            services.AddSingleton(launchOptions);
            services.AddSingleton<IProviderCatalog, StaticProviderCatalog>();
            services.AddSingleton<IAppConfigStore, LocalConfigService>();
            services.AddSingleton<IBackupStateStore, BackupStateStore>();
            services.AddSingleton<IOperationHistoryStore, OperationHistoryStore>();
            services.AddSingleton<IConnectionTestService, NativeConnectionTestService>();
            services.AddSingleton<IRemoteBrowserService, NativeRemoteBrowserService>();
            services.AddSingleton<IVersionCatalogService, NativeVersionCatalogService>();
            services.AddSingleton<IBackupExecutionService, NativeBackupExecutionService>();
            services.AddSingleton<IVersionCleanupService, NativeVersionCleanupService>();
            services.AddSingleton<IRestoreExecutionService, NativeRestoreExecutionService>();
            services.AddSingleton<IDatabaseBackupService, NativeDatabaseBackupService>();
            services.AddSingleton<IBackupSchedulingService, WindowsTaskSchedulerService>();
            services.AddSingleton<IAppStateService, AppStateService>();
            services.AddSingleton<ViewModels.ShellViewModel>();
            services.AddSingleton<Shell.MainWindow>();

            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Migration runs first so that copied legacy files are normalized too. Files that hold
        /// only whitespace, BOMs or NULs get an empty default of their expected JSON shape, while
        /// missing files stay missing.
        /// </summary>
        private static void EnsureStartupJsonFilesAreUsable()
        {
            MigrateLegacyWritableState();

            EnsureJsonArrayFile(BackupStorageLayout.HistoryPath);
            EnsureJsonObjectFile(BackupStorageLayout.StatusPath);
            EnsureOperationHistoryFile(BackupStorageLayout.OperationHistoryPath);
            EnsureJsonObjectFile(BackupStorageLayout.ConfigPath);
            EnsureJsonProfilesFile(BackupStorageLayout.DbProfilesPath);
        }

        private static void EnsureJsonArrayFile(string path) => EnsureJsonFile(path, "[]");

        private static void EnsureJsonObjectFile(string path) => EnsureJsonFile(path, "{}");

        private static void EnsureJsonProfilesFile(string path) => EnsureJsonFile(path, """{"profiles":[]}""");

        /// <summary>
        /// Unlike EnsureJsonFile, this deletes a blank operation-history file instead of writing a
        /// default, so the history store then finds no file at all. Any failure is ignored.
        /// </summary>
        private static void EnsureOperationHistoryFile(string path)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                if (!File.Exists(path))
                {
                    return;
                }

                var normalized = NormalizeJsonText(File.ReadAllText(path, System.Text.Encoding.UTF8));
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only files that are blank after normalization are replaced with defaultContent, and
        /// files with malformed but non-blank JSON are left as they are. For a missing file, the
        /// directory is created but the file is not.
        /// </summary>
        private static void EnsureJsonFile(string path, string defaultContent)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                if (!File.Exists(path))
                {
                    return;
                }

                var normalized = NormalizeJsonText(File.ReadAllText(path, System.Text.Encoding.UTF8));
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    File.WriteAllText(path, defaultContent, System.Text.Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies legacy files from each candidate root into the app-data layout. Because
        /// TryMigrateFile never overwrites, an existing app-data file is kept and the first root
        /// holding a given file supplies it.
        /// </summary>
        private static void MigrateLegacyWritableState()
        {
            try
            {
                Directory.CreateDirectory(BackupStorageLayout.AppDataRootDirectory);

                foreach (var root in GetCandidateRoots())
                {
                    TryMigrateFile(
                        Path.Combine(root, "remotevault.config.json"),
                        BackupStorageLayout.ConfigPath);

                    TryMigrateFile(
                        Path.Combine(root, "data", "db_profiles.json"),
                        BackupStorageLayout.DbProfilesPath);

                    TryMigrateFile(
                        Path.Combine(root, "data", "backup-state", "RemoteVaultBackupHistory.json"),
                        BackupStorageLayout.HistoryPath);

                    TryMigrateFile(
                        Path.Combine(root, "data", "backup-state", "RemoteVaultBackupStatus.json"),
                        BackupStorageLayout.StatusPath);

                    TryMigrateFile(
                        Path.Combine(root, "data", "backup-state", "RemoteVaultOperationHistory.json"),
                        BackupStorageLayout.OperationHistoryPath);

                    TryMigrateDirectory(
                        Path.Combine(root, "data", "backup-state", "manifests"),
                        BackupStorageLayout.ManifestRoot);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns candidate installation roots to scan for legacy data files.
        /// </summary>
        private static IEnumerable<string> GetCandidateRoots() =>
            new[] { AppContext.BaseDirectory, Environment.CurrentDirectory }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Skips when the source is missing or the destination already exists. Its own catch means
        /// one locked or unreadable file does not stop the other copies.
        /// </summary>
        private static void TryMigrateFile(string source, string destination)
        {
            try
            {
                if (!File.Exists(source) || File.Exists(destination))
                {
                    return;
                }
                var dir = Path.GetDirectoryName(destination);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.Copy(source, destination, overwrite: false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the subfolder structure by relative path, so sourceDir\a\b.json becomes
        /// destDir\a\b.json. Each file follows the same no-overwrite rule.
        /// </summary>
        private static void TryMigrateDirectory(string sourceDir, string destDir)
        {
            try
            {
                if (!Directory.Exists(sourceDir))
                {
                    return;
                }
                Directory.CreateDirectory(destDir);
                foreach (var filePath in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(sourceDir, filePath);
                    var destFile = Path.Combine(destDir, relative);
                    TryMigrateFile(filePath, destFile);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Strips BOM, zero-width space, NUL and ASCII whitespace from both ends only. The result
        /// is used just to test for blankness and is never written back.
        /// </summary>
        private static string NormalizeJsonText(string content) =>
            (content ?? string.Empty).Trim('\uFEFF', '\u200B', '\0', ' ', '\t', '\r', '\n');

        /// <summary>
        /// Returns at the first matching argument. "--clean-old-versions 10" reads the next
        /// argument, and "--clean-old-versions=10" reads the text after '=', both giving (true,
        /// 10). A missing or non-integer value gives (true, null). No match gives (false, null).
        /// </summary>
        private static (bool RunCleanOldVersions, int? Keep) ParseCleanOldVersions(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                var exact = arg is "--clean-old-versions" or "/clean-old-versions" or "-clean-old-versions";
                var eqIdx = arg.IndexOf('=');
                // The pattern combinator binds tighter than &&, so the prefix before '=' must
                // equal one of the three flag forms.
                var hasValue = !exact && eqIdx > 0
                    && arg[..eqIdx] is "--clean-old-versions" or "/clean-old-versions" or "-clean-old-versions";

                if (!exact && !hasValue)
                {
                    continue;
                }

                var valueStr = hasValue
                    ? arg[(eqIdx + 1)..]
                    : i + 1 < args.Length ? args[i + 1] : null;

                return (true, int.TryParse(valueStr, out var val) ? val : null);
            }
            return (false, null);
        }

        private static async Task<int> ExecuteCleanOldVersionsAsync(int keepCount)
        {
            var configStore = Services.GetRequiredService<IAppConfigStore>();
            var result = await Services.GetRequiredService<IVersionCleanupService>()
                .RunAsync(configStore.ConfigPath, keepCount);
            return result.ExitCode;
        }

        /// <summary>
        /// The files backup wins if its flag is set. Database flags are handled next, and 0 is
        /// returned when neither applies.
        /// </summary>
        private static async Task<int> ExecuteScheduledRunAsync(AppLaunchOptions launchOptions)
        {
            var configStore = Services.GetRequiredService<IAppConfigStore>();
            if (launchOptions.RunScheduledBackup)
            {
                var backupService = Services.GetRequiredService<IBackupExecutionService>();
                var filesBackupResult = await backupService.RunAsync(new BackupExecutionRequest
                {
                    ConfigPath = configStore.ConfigPath,
                });
                return filesBackupResult.ExitCode;
            }

            if (launchOptions.RunScheduledDatabaseBackup
                || launchOptions.RunScheduledDatabaseFullBackup
                || launchOptions.RunScheduledDatabaseDiffBackup)
            {
                var databaseBackupService = Services.GetRequiredService<IDatabaseBackupService>();
                var config = await configStore.LoadAsync();
                if (config == null)
                {
                    // A missing config counts as failure for the scheduler.
                    return 1;
                }

                var loaded = await databaseBackupService.LoadProfilesAsync(configStore.ConfigPath);
                if (!loaded.IsSuccess)
                {
                    // A failed load that reports exit code 0 is mapped to 1, so the scheduler
                    // always sees a failure.
                    return loaded.ExitCode == 0 ? 1 : loaded.ExitCode;
                }

                var fullSchedule = ResolveDatabaseFullSchedule(config);
                var diffSchedule = ResolveDatabaseDiffSchedule(config);
                // Explicit diff or full flags decide first. With only --run-scheduled-db-backup,
                // the type is "diff" only when the diff schedule's BackupType is "diff", that
                // schedule is enabled and the resolved full schedule is disabled. So diff enabled
                // with full disabled gives "diff", while full enabled gives "full".
                var backupType = launchOptions.RunScheduledDatabaseDiffBackup
                    ? "diff"
                    : launchOptions.RunScheduledDatabaseFullBackup
                        ? "full"
                        : string.Equals(diffSchedule.BackupType, "diff", StringComparison.OrdinalIgnoreCase) && diffSchedule.Enabled && !fullSchedule.Enabled
                            ? "diff"
                            : "full";

                var profilesToRun = loaded.Profiles;
                if (string.Equals(backupType, "diff", StringComparison.OrdinalIgnoreCase))
                {
                    // Diff runs cover only mssql profiles with DiffEnabled. If none qualify, the
                    // run exits 0 instead of reporting an error.
                    profilesToRun = loaded.Profiles
                        .Where(p => string.Equals(p.DbType, "mssql", StringComparison.OrdinalIgnoreCase) && p.DiffEnabled)
                        .ToList();

                    if (profilesToRun.Count == 0)
                    {
                        // No MSSQL profiles with diff enabled; nothing to do
                        return 0;
                    }
                }

                var request = new DatabaseBackupRunRequest
                {
                    ConfigPath = configStore.ConfigPath,
                    BackupType = backupType,
                    Profiles = profilesToRun,
                };
                var result = await databaseBackupService.RunNowAsync(request);
                return result.ExitCode;
            }

            return 0;
        }

        /// <summary>
        /// Uses the dedicated full schedule when any of its values differ from the defaults.
        /// Otherwise it falls back to the general database schedule.
        /// </summary>
        private static StoredBackupSchedule ResolveDatabaseFullSchedule(StoredAppConfig config)
        {
            var fullDedicated = HasExplicitSchedule(config.DatabaseFullBackupSchedule);
            return fullDedicated ? config.DatabaseFullBackupSchedule : config.DatabaseBackupSchedule;
        }

        private static StoredBackupSchedule ResolveDatabaseDiffSchedule(StoredAppConfig config) => config.DatabaseDiffBackupSchedule;

        /// <summary>
        /// A schedule is explicit when it is enabled, when any field differs from daily, 02:00, day
        /// 1 and monday, or when BackupType is diff. Null fields count as the defaults, so
        /// Enabled=false with Frequency "weekly" is explicit, while all-default values are not.
        /// </summary>
        private static bool HasExplicitSchedule(StoredBackupSchedule schedule) =>
            schedule.Enabled
            || !string.Equals(schedule.Frequency ?? "daily", "daily", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(schedule.DailyTime ?? "02:00", "02:00", StringComparison.OrdinalIgnoreCase)
            || schedule.DayOfMonth != 1
            || !string.Equals(schedule.Weekday ?? "monday", "monday", StringComparison.OrdinalIgnoreCase)
            || string.Equals(schedule.BackupType, "diff", StringComparison.OrdinalIgnoreCase);
    }
}
