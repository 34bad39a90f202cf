/*
 * Manages database backup profiles and runs MySQL, PostgreSQL and SQL Server backups by launching
 * mysqldump, psql, pg_dump or sqlcmd as child processes. Profiles live in a JSON file in a data
 * folder beside the config file, with passwords passed through Windows DPAPI. A run takes the
 * process-wide lock and filters the requested profiles. It then dumps each database into a staging
 * folder, gzips it into a timestamped artifact under the backup root and prunes old artifacts.
 * Finally it uploads every new artifact to Azure Blob Storage or S3 and appends one
 * operation-history entry. Most failures come back as result objects carrying an exit code and a
 * message.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Amazon.S3;
using Amazon.S3.Model;
using System.Security.Cryptography;
using System.Threading;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace RemoteVault.Core.Services;

/// <summary>
/// Apart from the injected history store and the static run lock, the class holds no state. Every
/// helper is static and takes what it needs as parameters, so the static run path can use them
/// without an instance.
/// </summary>
public sealed class NativeDatabaseBackupService : IDatabaseBackupService
{
    /// <summary>
    /// Static, so it serialises runs across every instance in the process. Only one backup runs at
    /// a time, and a second caller is turned away at once instead of queued.
    /// </summary>
    private static readonly SemaphoreSlim RunLock = new(1, 1);
    /// <summary>
    /// Used only when writing the profiles file. The JsonPropertyName attributes on the record
    /// types take precedence over the camelCase policy, so stored keys stay snake_case. Reading
    /// uses default options, which still honour those attributes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Receives one entry for each run that reaches the end of RunNowNativeAsync.
    /// </summary>
    private readonly IOperationHistoryStore _operationHistoryStore;

    public NativeDatabaseBackupService(IOperationHistoryStore operationHistoryStore)
    {
        _operationHistoryStore = operationHistoryStore;
    }

    /// <summary>
    /// Returns an empty, successful result when the file is missing, blank or holds no profiles, so
    /// a first start is not reported as an error. IsLocked only reflects whether the marker file
    /// written by SaveProfilesAsync exists. Any read or parse failure becomes exit code 1 with no
    /// profiles.
    /// </summary>
    public async Task<DatabaseBackupLoadResult> LoadProfilesAsync(string configPath, CancellationToken cancellationToken = default)
    {
        var (_, profilesPath, lockPath, _) = GetPaths(configPath);
        if (!File.Exists(profilesPath))
        {
            return new DatabaseBackupLoadResult
            {
                IsSuccess = true,
                ExitCode = 0,
                Message = "No DB backup profiles found yet.",
                IsLocked = File.Exists(lockPath)
            };
        }

        try
        {
            var text = await File.ReadAllTextAsync(profilesPath, cancellationToken);
            if (string.IsNullOrWhiteSpace(text))
            {
                return new DatabaseBackupLoadResult
                {
                    IsSuccess = true,
                    ExitCode = 0,
                    Message = "No DB backup profiles found yet.",
                    IsLocked = File.Exists(lockPath)
                };
            }

            // A JSON null document or a missing profiles array both fall back to an empty list.
            // MapStoredToPayload normalises each stored record, which includes decrypting its
            // password.
            var document = JsonSerializer.Deserialize<NativeDbProfilesDocument>(text);
            var mapped = (document?.Profiles ?? new List<NativeDbProfileRecord>())
                .Select(MapStoredToPayload)
                .ToList();

            return new DatabaseBackupLoadResult
            {
                IsSuccess = true,
                ExitCode = 0,
                Message = mapped.Count == 0 ? "No DB backup profiles found yet." : "Profiles loaded.",
                IsLocked = File.Exists(lockPath),
                Profiles = mapped
            };
        }
        catch (Exception ex)
        {
            return new DatabaseBackupLoadResult
            {
                IsSuccess = false,
                ExitCode = 1,
                Message = "Failed to read DB profiles: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Replaces the whole profiles file with the given list; nothing is merged with what is already
    /// on disk. Any failure gives exit code 2, with IsLocked reporting whether the marker file is
    /// present.
    /// </summary>
    public async Task<DatabaseBackupSaveResult> SaveProfilesAsync(
        string configPath,
        IReadOnlyList<DatabaseBackupProfilePayload> profiles,
        CancellationToken cancellationToken = default)
    {
        var (_, profilesPath, lockPath, _) = GetPaths(configPath);

        try
        {
            // Creates the data folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(profilesPath)!);
            var toStore = new NativeDbProfilesDocument
            {
                Profiles = profiles.Select(MapPayloadToStored).ToList()
            };

            // The profiles are serialised into a sibling temp file, which is then moved over the
            // real file. A failure halfway through therefore leaves the previous profiles file
            // intact rather than a truncated one.
            var tempPath = profilesPath + ".tmp";
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, toStore, JsonOptions, cancellationToken);
            }

            File.Move(tempPath, profilesPath, overwrite: true);
            // The marker file is written only after the move succeeds. Its presence is what
            // LoadProfilesAsync reports as IsLocked.
            await File.WriteAllTextAsync(lockPath, "locked" + Environment.NewLine, Encoding.UTF8, cancellationToken);

            return new DatabaseBackupSaveResult
            {
                IsSuccess = true,
                ExitCode = 0,
                Message = "Profiles saved.",
                IsLocked = true
            };
        }
        catch (Exception ex)
        {
            return new DatabaseBackupSaveResult
            {
                IsSuccess = false,
                ExitCode = 2,
                Message = "Failed to save profiles: " + ex.Message,
                IsLocked = File.Exists(lockPath)
            };
        }
    }

    /// <summary>
    /// Lists the database names on the server a profile points to, without saving anything. Tool
    /// paths from the config override the profile's own before validation, so a globally configured
    /// tool is the one checked and launched. Validation errors give exit code 3, joined one per
    /// line. Any exception raised while running the tool gives exit code 4.
    /// </summary>
    public async Task<DatabaseBackupDiscoverResult> DiscoverDatabasesAsync(
        string configPath,
        DatabaseBackupProfilePayload profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var config = await LocalConfigService.LoadFromPathAsync(configPath, cancellationToken);
            var effectiveProfile = ApplyGlobalToolPaths(profile, config);
            var validationErrors = ValidateDiscoveryProfile(effectiveProfile);
            if (validationErrors.Count > 0)
            {
                return new DatabaseBackupDiscoverResult
                {
                    IsSuccess = false,
                    ExitCode = 3,
                    Message = string.Join(Environment.NewLine, validationErrors)
                };
            }

            // Dispatch uses the trimmed, lower-cased type. Any value other than mysql or postgres,
            // including null or an unknown type, is treated as SQL Server.
            var databases = (effectiveProfile.DbType ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "mysql" => await DiscoverMySqlAsync(effectiveProfile, cancellationToken),
                "postgres" => await DiscoverPostgresAsync(effectiveProfile, cancellationToken),
                _ => await DiscoverMsSqlAsync(effectiveProfile, cancellationToken)
            };

            return new DatabaseBackupDiscoverResult
            {
                IsSuccess = true,
                ExitCode = 0,
                Message = $"Discovered {databases.Count} database(s).",
                Databases = databases
            };
        }
        catch (Exception ex)
        {
            return new DatabaseBackupDiscoverResult
            {
                IsSuccess = false,
                ExitCode = 4,
                Message = "Database discovery failed: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Public entry point; all the work is static and runs under RunLock.
    /// </summary>
    public Task<DatabaseBackupRunResult> RunNowAsync(
        DatabaseBackupRunRequest request,
        Action<DatabaseBackupWorkerEvent>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        return RunWithLockAsync(request, _operationHistoryStore, onProgress, cancellationToken);
    }

    /// <summary>
    /// WaitAsync with a zero timeout returns false at once when another run holds the lock, which
    /// gives exit code -99 without waiting. The finally block releases the lock whether the run
    /// returns, throws or is cancelled.
    /// </summary>
    private static async Task<DatabaseBackupRunResult> RunWithLockAsync(
        DatabaseBackupRunRequest request,
        IOperationHistoryStore operationHistoryStore,
        Action<DatabaseBackupWorkerEvent>? onProgress,
        CancellationToken cancellationToken)
    {
        if (!await RunLock.WaitAsync(0, cancellationToken))
        {
            return new DatabaseBackupRunResult
            {
                IsSuccess = false,
                ExitCode = -99,
                Message = "A DB backup is already running. Please wait for it to finish."
            };
        }

        try
        {
            return await RunNowNativeAsync(request, operationHistoryStore, onProgress, cancellationToken);
        }
        finally
        {
            RunLock.Release();
        }
    }

    /// <summary>
    /// Runs the selected profiles one after another. Early exits use negative codes: -1 for a
    /// missing config file, -2 for an unreadable config, -6 for an unusable backup folder and -3
    /// when nothing is selected. A failed profile or a failed upload becomes a result row and does
    /// not stop the run; the overall exit code is then 1. The history entry is appended only when
    /// the method reaches its end.
    /// </summary>
    private static async Task<DatabaseBackupRunResult> RunNowNativeAsync(
        DatabaseBackupRunRequest request,
        IOperationHistoryStore operationHistoryStore,
        Action<DatabaseBackupWorkerEvent>? onProgress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A blank path is rejected first, so File.Exists is never asked about it.
        if (string.IsNullOrWhiteSpace(request.ConfigPath) || !File.Exists(request.ConfigPath))
        {
            return new DatabaseBackupRunResult
            {
                IsSuccess = false,
                ExitCode = -1,
                Message = "Config file not found: " + request.ConfigPath
            };
        }

        var storedConfig = await LocalConfigService.LoadFromPathAsync(request.ConfigPath, cancellationToken);
        if (storedConfig is null)
        {
            return new DatabaseBackupRunResult
            {
                IsSuccess = false,
                ExitCode = -2,
                Message = "Configuration is missing or invalid."
            };
        }

        // The stored config is passed in so that a backup folder set in Settings wins over the
        // default under the data folder.
        var (_, _, _, dbBackupRoot) = GetPaths(request.ConfigPath, storedConfig);
        // The folder rules are checked before the folder is created, so a rejected folder is never
        // made on disk.
        var folderProblem = DatabaseBackupFolderRules.GetProblem(dbBackupRoot);
        if (folderProblem is not null)
        {
            return new DatabaseBackupRunResult
            {
                IsSuccess = false,
                ExitCode = -6,
                Message = $"{folderProblem} Change the folder in Settings, under Database backup. Current folder: {dbBackupRoot}"
            };
        }

        Directory.CreateDirectory(dbBackupRoot);

        // Blank ids are dropped and matching ignores case. An empty set means no selection was
        // made, and then every profile in the request is run. For example, ids "A" and " " select
        // only the profile whose id is "a" or "A".
        var selectedIds = request.SelectedProfileIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Global tool paths are applied here so that each run uses the same tool resolution as
        // discovery.
        var selectedProfiles = (selectedIds.Count == 0
                ? request.Profiles
                : request.Profiles.Where(profile => selectedIds.Contains(profile.ProfileId)).ToList())
            .Select(profile => ApplyGlobalToolPaths(profile, storedConfig))
            .ToList();

        if (selectedProfiles.Count == 0)
        {
            return new DatabaseBackupRunResult
            {
                IsSuccess = false,
                ExitCode = -3,
                Message = "No DB backup profile was selected."
            };
        }

        // Any backup type other than diff in some casing, including null, runs as full. The
        // normalised lower-case value is what gets passed to every step below.
        var backupType = string.Equals(request.BackupType, "diff", StringComparison.OrdinalIgnoreCase)
            ? "diff"
            : "full";

        var results = new List<DatabaseBackupRunProfileResult>();
        var createdArtifacts = new List<string>();
        // Set by any profile failure or an upload failure; it decides IsSuccess and the exit code.
        var anyError = false;

        foreach (var profile in selectedProfiles)
        {
            // This check sits outside the per-profile try, so a cancellation seen here propagates
            // out of the method. No summary, upload or history entry follows, but the finally in
            // RunWithLockAsync still frees the lock.
            cancellationToken.ThrowIfCancellationRequested();

            EmitDbProgress(onProgress, "status", $"Starting {backupType.ToUpperInvariant()} backup for {profile.Name}...", profile.ProfileId, profile.Name, backupType);

            try
            {
                // Blank names are removed and duplicates are collapsed ignoring case. For example,
                // "Sales", "sales" and "" back up Sales once.
                var databases = (profile.Databases ?? new List<string>())
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // An empty database list fails only this profile; the catch below records the
                // failure and the loop moves on.
                if (databases.Count == 0)
                {
                    throw new InvalidOperationException("Please configure at least one database for this profile.");
                }

                // Differential runs need SQL Server. A MySQL or PostgreSQL profile in a diff run
                // fails with this message instead of taking a full dump.
                if (backupType == "diff" && !string.Equals(profile.DbType, "mssql", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Differential backups are only available for MSSQL profiles.");
                }

                foreach (var databaseName in databases)
                {
                    // A cancellation raised here, or during a tool run, is caught below and
                    // recorded as this profile's failure rather than ending the run at once.
                    cancellationToken.ThrowIfCancellationRequested();
                    EmitDbProgress(onProgress, "status", $"Running {backupType.ToUpperInvariant()} for {profile.Name} / {databaseName}...", profile.ProfileId, profile.Name, backupType);
                    var artifactPath = await RunOneBackupAsync(storedConfig, profile, backupType, databaseName, dbBackupRoot, onProgress, cancellationToken);
                    // If a later database in the same profile fails, artifacts of the databases
                    // already finished stay in this list and are still uploaded. This happens even
                    // though the profile is reported as failed.
                    createdArtifacts.Add(artifactPath);
                }

                results.Add(new DatabaseBackupRunProfileResult
                {
                    ProfileId = profile.ProfileId,
                    ProfileName = profile.Name,
                    Ok = true,
                    Message = backupType.ToUpperInvariant() + " backup completed."
                });
            }
            catch (Exception ex)
            {
                // The profile's own error message goes into its result row and is also sent as a
                // fatal progress event.
                anyError = true;
                results.Add(new DatabaseBackupRunProfileResult
                {
                    ProfileId = profile.ProfileId,
                    ProfileName = profile.Name,
                    Ok = false,
                    Message = ex.Message
                });
                EmitDbProgress(onProgress, "fatal", ex.Message, profile.ProfileId, profile.Name, backupType);
            }
        }

        // Upload happens once, after all profiles, and only for files created in this run. When
        // nothing was created it is skipped entirely.
        if (createdArtifacts.Count > 0)
        {
            try
            {
                // A failure partway through stops the remaining uploads, and files already sent
                // stay sent. The failure appears as an extra result row named Upload with an empty
                // profile id.
                await UploadArtifactsAsync(storedConfig, dbBackupRoot, createdArtifacts, onProgress, cancellationToken);
            }
            catch (Exception ex)
            {
                anyError = true;
                results.Add(new DatabaseBackupRunProfileResult
                {
                    ProfileId = string.Empty,
                    ProfileName = "Upload",
                    Ok = false,
                    Message = ex.Message
                });
                EmitDbProgress(onProgress, "fatal", ex.Message, string.Empty, "Upload", backupType);
            }
        }

        // One line per result row, for example "Main: FULL backup completed.", followed by
        // "Upload: " and the error when the upload failed.
        var summaryLines = results
            .Select(r => r.ProfileName + ": " + r.Message)
            .ToList();

        // The completed event carries no profile id or name because it covers the whole run.
        EmitDbProgress(onProgress, "completed", string.Join(Environment.NewLine, summaryLines), null, null, backupType);

        var result = new DatabaseBackupRunResult
        {
            IsSuccess = !anyError,
            ExitCode = anyError ? 1 : 0,
            Message = summaryLines.Count == 0 ? "Done." : string.Join(Environment.NewLine, summaryLines),
            Results = results
        };

        // Written after the result is built, so the entry's counts match the returned rows
        // exactly.
        await operationHistoryStore.AppendAsync(BuildDbBackupEntry(storedConfig, backupType, selectedProfiles.Count, result), cancellationToken);

        return result;
    }

    /// <summary>
    /// Status is success when no row failed, partial when there is at least one success and one
    /// failure, and failed otherwise. For example, two successful profiles plus a failed upload row
    /// give partial, with 2 successes, 1 failure and a total of 3. TotalCount counts result rows,
    /// so it can exceed the profile count when an upload row is added.
    /// </summary>
    private static OperationHistoryEntry BuildDbBackupEntry(
        StoredAppConfig config,
        string backupType,
        int profileCount,
        DatabaseBackupRunResult result)
    {
        var successCount = result.Results.Count(item => item.Ok);
        var failedCount = result.Results.Count(item => !item.Ok);
        var status = failedCount == 0 ? "success" : successCount > 0 ? "partial" : "failed";

        return new OperationHistoryEntry
        {
            TimestampUtc = DateTime.UtcNow.ToString("O"),
            Category = "dbbackup",
            Action = backupType,
            Status = status,
            Summary = result.IsSuccess
                ? backupType.ToUpperInvariant() + " DB backup completed."
                : backupType.ToUpperInvariant() + " DB backup finished with issues.",
            Source = $"{profileCount} profile(s)",
            Target = string.IsNullOrWhiteSpace(config.BucketName) ? "No target" : config.BucketName,
            Provider = config.Provider ?? string.Empty,
            TotalCount = result.Results.Count,
            SuccessCount = successCount,
            FailedCount = failedCount,
            Detail = result.Message
        };
    }

    /// <summary>
    /// Finds MySQL databases by running mysqldump with --no-data over all databases and scraping
    /// the header comment it writes before each one. The names come back sorted and de-duplicated,
    /// ignoring case. Throws when the tool is missing, exits non-zero or yields no header lines.
    /// </summary>
    private static async Task<List<string>> DiscoverMySqlAsync(DatabaseBackupProfilePayload profile, CancellationToken cancellationToken)
    {
        var mysqldump = ResolveMysqldumpPath(profile.MysqldumpPath);
        if (string.IsNullOrWhiteSpace(mysqldump) || !File.Exists(mysqldump))
        {
            throw new FileNotFoundException("mysqldump not found: " + mysqldump);
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = mysqldump,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("--host=" + profile.Host.Trim());
        startInfo.ArgumentList.Add("--port=" + profile.Port);
        startInfo.ArgumentList.Add("--user=" + profile.Username.Trim());
        startInfo.ArgumentList.Add("--no-data");
        startInfo.ArgumentList.Add("--all-databases");
        // The password travels in the child process's MYSQL_PWD environment variable, so it does
        // not appear in the argument list.
        startInfo.Environment["MYSQL_PWD"] = profile.Password ?? string.Empty;

        using var process = new Process { StartInfo = startInfo };
        process.Start();

        // Stderr is read at the same time as stdout. Reading one to the end before starting the
        // other could stall if the unread pipe filled up.
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        var stdout = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = await stderrTask;
        await process.WaitForExitAsync(cancellationToken);

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"Discovery failed (exit={process.ExitCode}): {stderr.Trim()}");
        }

        // A line such as "-- Current Database: `shop`" yields shop. A line without a pair of
        // backticks gives an empty name, which is dropped.
        var databases = stdout
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.StartsWith("-- Current Database:", StringComparison.Ordinal))
            .Select(ParseMySqlDatabaseName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (databases.Count == 0)
        {
            throw new InvalidOperationException("No databases discovered (mysqldump output did not contain any database headers).");
        }

        return databases;
    }

    /// <summary>
    /// Queries sys.databases for online databases only. Each connection target from
    /// BuildSqlServerTargets is tried in order, and the method returns on the first that exits with
    /// 0. If every target fails, the last tool error is thrown.
    /// </summary>
    private static async Task<List<string>> DiscoverMsSqlAsync(DatabaseBackupProfilePayload profile, CancellationToken cancellationToken)
    {
        var sqlcmdPath = ResolveSqlcmdPath(profile.SqlcmdPath);
        if (string.IsNullOrWhiteSpace(sqlcmdPath))
        {
            throw new FileNotFoundException("sqlcmd.exe not found. Install SQL Server tools or add sqlcmd.exe to PATH.");
        }

        // NOCOUNT keeps the row-count trailer out of the output. What remains is the column
        // header, its dash underline and one name per row.
        const string query = "SET NOCOUNT ON; SELECT name FROM sys.databases WHERE state_desc='ONLINE' ORDER BY name;";
        var lastError = "MSSQL discovery failed.";

        foreach (var target in BuildSqlServerTargets(profile))
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = sqlcmdPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The sqlcmd switches: -b returns a non-zero exit code on SQL errors and -r 1 sends
            // error messages to stderr. -N with -C requests encryption while trusting the server
            // certificate. -l 5 and -t 30 set the login and query timeouts in seconds.
            startInfo.ArgumentList.Add("-S");
            startInfo.ArgumentList.Add(target);
            startInfo.ArgumentList.Add("-b");
            startInfo.ArgumentList.Add("-r");
            startInfo.ArgumentList.Add("1");
            startInfo.ArgumentList.Add("-N");
            startInfo.ArgumentList.Add("-C");
            startInfo.ArgumentList.Add("-l");
            startInfo.ArgumentList.Add("5");
            startInfo.ArgumentList.Add("-t");
            startInfo.ArgumentList.Add("30");

            // With no username, Windows integrated authentication (-E) is used. Otherwise SQL
            // authentication is used, with the password passed in SQLCMDPASSWORD rather than on
            // the command line.
            if (string.IsNullOrWhiteSpace(profile.Username))
            {
                startInfo.ArgumentList.Add("-E");
            }
            else
            {
                startInfo.ArgumentList.Add("-U");
                startInfo.ArgumentList.Add(profile.Username.Trim());
                startInfo.Environment["SQLCMDPASSWORD"] = profile.Password ?? string.Empty;
            }

            startInfo.ArgumentList.Add("-Q");
            startInfo.ArgumentList.Add(query);

            using var process = new Process { StartInfo = startInfo };
            process.Start();
            var stdout = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = await process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);

            if (process.ExitCode != 0)
            {
                // Remembers this target's error and tries the next target. Stderr is preferred,
                // with stdout as the fallback when stderr is blank. Only the last target's error
                // is reported.
                lastError = string.IsNullOrWhiteSpace(stderr) ? stdout.Trim() : stderr.Trim();
                continue;
            }

            // Drops the "name" header and the all-dash underline, leaving the database names
            // sorted case-insensitively.
            return stdout
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line) && !string.Equals(line, "name", StringComparison.OrdinalIgnoreCase) && !line.All(ch => ch == '-'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(line => line, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        throw new InvalidOperationException("MSSQL discovery failed: " + lastError);
    }

    /// <summary>
    /// Lists non-template databases through psql, connected to the postgres database. The psql
    /// location comes from the pg_dump path setting, because ResolvePostgresToolPath looks for psql
    /// next to whatever file or folder that setting names.
    /// </summary>
    private static async Task<List<string>> DiscoverPostgresAsync(DatabaseBackupProfilePayload profile, CancellationToken cancellationToken)
    {
        var psqlPath = ResolvePostgresToolPath(profile.PgDumpPath, "psql.exe", "psql");
        if (string.IsNullOrWhiteSpace(psqlPath))
        {
            throw new FileNotFoundException("psql not found. Install PostgreSQL client tools or add psql to PATH.");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = psqlPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("-h");
        startInfo.ArgumentList.Add(profile.Host.Trim());
        startInfo.ArgumentList.Add("-p");
        startInfo.ArgumentList.Add(profile.Port.ToString());
        startInfo.ArgumentList.Add("-U");
        startInfo.ArgumentList.Add(profile.Username.Trim());
        startInfo.ArgumentList.Add("-d");
        startInfo.ArgumentList.Add("postgres");
        // -A with -t gives unaligned output with no header or row-count footer, so each stdout
        // line is one database name.
        startInfo.ArgumentList.Add("-At");
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add("SELECT datname FROM pg_database WHERE datistemplate = false ORDER BY datname;");
        // PGPASSWORD lets the child process authenticate without prompting.
        startInfo.Environment["PGPASSWORD"] = profile.Password ?? string.Empty;

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        var stdout = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = await process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"PostgreSQL discovery failed (exit={process.ExitCode}): {stderr.Trim()}");
        }

        return stdout
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(line => line, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Backs up one database and returns the final .gz path. Output goes under
    /// root/profile/type/host/db/FULL or DIFF. The raw dump is written into a _staging folder below
    /// that, then compressed next to it. Retention then runs over this database's FULL and DIFF
    /// folders.
    /// </summary>
    private static async Task<string> RunOneBackupAsync(
        StoredAppConfig storedConfig,
        DatabaseBackupProfilePayload profile,
        string backupType,
        string dbName,
        string dbBackupRoot,
        Action<DatabaseBackupWorkerEvent>? onProgress,
        CancellationToken cancellationToken)
    {
        var destinationDir = GetBackupDestinationDirectory(dbBackupRoot, profile, dbName, backupType);
        Directory.CreateDirectory(destinationDir);

        // A differential needs a base. It is refused unless the FULL folder already holds at least
        // one file whose name carries a parseable version timestamp.
        if (string.Equals(backupType, "diff", StringComparison.OrdinalIgnoreCase) &&
            ListVersionedFiles(GetBackupDestinationDirectory(dbBackupRoot, profile, dbName, "full")).Count == 0)
        {
            throw new InvalidOperationException("No local FULL backup found for db=" + dbName + ". Please run a FULL backup first.");
        }

        // Staging sits inside the destination folder. For SQL Server the server itself writes the
        // .bak file, so the server must be able to write to this folder.
        var stagingDir = Path.Combine(destinationDir, "_staging");
        Directory.CreateDirectory(stagingDir);

        string tempBackupPath = (profile.DbType ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "mysql" => await RunMySqlDumpAsync(profile, dbName, stagingDir, cancellationToken),
            "postgres" => await RunPostgresDumpAsync(profile, dbName, stagingDir, cancellationToken),
            _ => await RunMsSqlBackupAsync(profile, dbName, stagingDir, backupType, cancellationToken)
        };

        // Uses local time, not UTC, and ParseVersionTimestamp reads the same format back for
        // retention. For example, database Sales, type full and temp file Sales-FULL.bak give
        // Sales-FULL-v followed by the stamp and .bak.gz.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
        var ext = Path.GetExtension(tempBackupPath);
        var finalName = $"{dbName}-{backupType.ToUpperInvariant()}-v{stamp}{ext}.gz";
        var finalArtifactPath = await CompressToFinalAsync(tempBackupPath, destinationDir, finalName, cancellationToken);

        EmitDbProgress(onProgress, "status", "Created artifact: " + finalArtifactPath, profile.ProfileId, profile.Name, backupType);

        // Retention runs after every artifact. A FULL run can therefore delete older FULL files,
        // and the DIFFs that depend on them, before the upload step runs.
        ApplyRetention(profile, dbName, dbBackupRoot);
        return finalArtifactPath;
    }

    /// <summary>
    /// Streams mysqldump's stdout straight into a .sql file in the staging folder. --databases
    /// makes the dump include the CREATE DATABASE and USE statements for the named database.
    /// --single-transaction asks for a consistent snapshot of transactional tables. Routines,
    /// triggers and events are included.
    /// </summary>
    private static async Task<string> RunMySqlDumpAsync(
        DatabaseBackupProfilePayload profile,
        string dbName,
        string stagingDir,
        CancellationToken cancellationToken)
    {
        var mysqldump = ResolveMysqldumpPath(profile.MysqldumpPath);
        if (string.IsNullOrWhiteSpace(mysqldump) || !File.Exists(mysqldump))
        {
            throw new FileNotFoundException("mysqldump not found: " + mysqldump);
        }

        var tempPath = Path.Combine(stagingDir, dbName + "-FULL.tmp.sql");
        var startInfo = new ProcessStartInfo
        {
            FileName = mysqldump,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("--host=" + profile.Host.Trim());
        startInfo.ArgumentList.Add("--port=" + profile.Port);
        startInfo.ArgumentList.Add("--user=" + profile.Username.Trim());
        startInfo.ArgumentList.Add("--single-transaction");
        startInfo.ArgumentList.Add("--routines");
        startInfo.ArgumentList.Add("--triggers");
        startInfo.ArgumentList.Add("--events");
        startInfo.ArgumentList.Add("--databases");
        startInfo.ArgumentList.Add(dbName);
        startInfo.Environment["MYSQL_PWD"] = profile.Password ?? string.Empty;

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        // Stderr is drained in the background while stdout is copied, so neither pipe can block
        // the dump.
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        await using (var output = File.Create(tempPath))
        {
            await process.StandardOutput.BaseStream.CopyToAsync(output, cancellationToken);
        }

        var stderr = await stderrTask;
        await process.WaitForExitAsync(cancellationToken);

        // On failure the partial file is removed before throwing, so nothing half-written reaches
        // compression.
        if (process.ExitCode != 0)
        {
            TryDelete(tempPath);
            throw new InvalidOperationException($"mysqldump failed for '{dbName}' (exit={process.ExitCode}): {stderr.Trim()}");
        }

        // Output under 32 bytes counts as a failure even when the tool exited with 0.
        EnsureNotEmpty(tempPath, $"mysqldump produced empty output for '{dbName}'");
        return tempPath;
    }

    /// <summary>
    /// Runs pg_dump in custom archive format (-F c), writing straight to a .dump file through -f
    /// and leaving out ownership and privilege commands. --verbose sends progress to stderr, which
    /// is read alongside stdout so the process cannot stall on a full pipe. On failure the error
    /// text is stderr, or stdout when stderr is blank.
    /// </summary>
    private static async Task<string> RunPostgresDumpAsync(
        DatabaseBackupProfilePayload profile,
        string dbName,
        string stagingDir,
        CancellationToken cancellationToken)
    {
        var pgDump = ResolvePostgresToolPath(profile.PgDumpPath, "pg_dump.exe", "pg_dump");
        if (string.IsNullOrWhiteSpace(pgDump))
        {
            throw new FileNotFoundException("pg_dump not found. Install PostgreSQL client tools or add pg_dump to PATH.");
        }

        var tempPath = Path.Combine(stagingDir, dbName + "-FULL.dump");
        var startInfo = new ProcessStartInfo
        {
            FileName = pgDump,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("-h");
        startInfo.ArgumentList.Add(profile.Host.Trim());
        startInfo.ArgumentList.Add("-p");
        startInfo.ArgumentList.Add(profile.Port.ToString());
        startInfo.ArgumentList.Add("-U");
        startInfo.ArgumentList.Add(profile.Username.Trim());
        startInfo.ArgumentList.Add("-d");
        startInfo.ArgumentList.Add(dbName);
        startInfo.ArgumentList.Add("-F");
        startInfo.ArgumentList.Add("c");
        startInfo.ArgumentList.Add("--no-owner");
        startInfo.ArgumentList.Add("--no-privileges");
        startInfo.ArgumentList.Add("--verbose");
        startInfo.ArgumentList.Add("-f");
        startInfo.ArgumentList.Add(tempPath);
        startInfo.Environment["PGPASSWORD"] = profile.Password ?? string.Empty;

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        await process.WaitForExitAsync(cancellationToken);

        if (process.ExitCode != 0)
        {
            TryDelete(tempPath);
            throw new InvalidOperationException($"PostgreSQL FULL backup failed for '{dbName}' (exit={process.ExitCode}): {(string.IsNullOrWhiteSpace(stderr) ? stdout.Trim() : stderr.Trim())}");
        }

        EnsureNotEmpty(tempPath, $"PostgreSQL FULL backup produced empty output for '{dbName}'");
        return tempPath;
    }

    /// <summary>
    /// Has SQL Server write a native full or differential .bak file into the staging folder with
    /// BACKUP DATABASE. The statement goes through sqlcmd -Q, trying each connection target until
    /// one exits with 0. A file under 32 bytes still throws after a successful exit. If every
    /// target fails, the staging file is removed and the last error thrown, with a folder hint
    /// added when that error mentions operating system error 5.
    /// </summary>
    private static async Task<string> RunMsSqlBackupAsync(
        DatabaseBackupProfilePayload profile,
        string dbName,
        string stagingDir,
        string backupType,
        CancellationToken cancellationToken)
    {
        var sqlcmdPath = ResolveSqlcmdPath(profile.SqlcmdPath);
        if (string.IsNullOrWhiteSpace(sqlcmdPath))
        {
            throw new FileNotFoundException("sqlcmd.exe not found. Install SQL Server tools or add sqlcmd.exe to PATH.");
        }

        var suffix = string.Equals(backupType, "diff", StringComparison.OrdinalIgnoreCase) ? "DIFF" : "FULL";
        var tempPath = Path.Combine(stagingDir, dbName + "-" + suffix + ".bak");

        var diffOption = string.Equals(backupType, "diff", StringComparison.OrdinalIgnoreCase)
            ? "DIFFERENTIAL, "
            : string.Empty;
        // The name is escaped twice because it sits in a bracketed identifier inside an N'...'
        // string. ] becomes ]] for the identifier and ' becomes '' for the string, so a'b]c turns
        // into a''b]]c.
        var safeDbName = dbName.Replace("]", "]]").Replace("'", "''");
        // PARSENAME(...,4) takes the leading part of the four-part ProductVersion. When that major
        // version is 17 or higher, the ZSTD algorithm clause is used; otherwise plain COMPRESSION.
        // The file path enters as the @p parameter of sp_executesql after its quotes are doubled
        // for the outer literal. INIT overwrites backup sets already in the file, CHECKSUM
        // verifies pages while writing, and STATS=5 reports progress every 5 percent.
        var query = $"DECLARE @p NVARCHAR(4000) = N'{tempPath.Replace("'", "''")}'; DECLARE @c NVARCHAR(100) = N'COMPRESSION'; IF CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(128)), 4) AS INT) >= 17 SET @c = N'COMPRESSION (ALGORITHM = ZSTD, LEVEL = MEDIUM)'; " +
                    $"DECLARE @s NVARCHAR(MAX) = N'BACKUP DATABASE [{safeDbName}] TO DISK = @p WITH {diffOption}INIT, CHECKSUM, ' + @c + N', STATS=5;'; " +
                    $"EXEC sp_executesql @s, N'@p NVARCHAR(4000)', @p = @p;";

        var lastError = "MSSQL backup failed.";

        foreach (var target in BuildSqlServerTargets(profile))
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = sqlcmdPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-S");
            startInfo.ArgumentList.Add(target);
            startInfo.ArgumentList.Add("-b");
            startInfo.ArgumentList.Add("-r");
            startInfo.ArgumentList.Add("1");
            startInfo.ArgumentList.Add("-N");
            startInfo.ArgumentList.Add("-C");
            startInfo.ArgumentList.Add("-l");
            startInfo.ArgumentList.Add("5");
            startInfo.ArgumentList.Add("-t");
            startInfo.ArgumentList.Add("30");

            if (string.IsNullOrWhiteSpace(profile.Username))
            {
                startInfo.ArgumentList.Add("-E");
            }
            else
            {
                startInfo.ArgumentList.Add("-U");
                startInfo.ArgumentList.Add(profile.Username.Trim());
                startInfo.Environment["SQLCMDPASSWORD"] = profile.Password ?? string.Empty;
            }

            startInfo.ArgumentList.Add("-Q");
            startInfo.ArgumentList.Add(query);

            using var process = new Process { StartInfo = startInfo };
            process.Start();
            var stdout = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = await process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);

            // Success is judged first by the exit code, which -b makes non-zero on SQL errors, and
            // then by the file size.
            if (process.ExitCode == 0)
            {
                EnsureNotEmpty(tempPath, $"MSSQL {suffix} backup produced empty/invalid file for '{dbName}'");
                return tempPath;
            }

            lastError = string.IsNullOrWhiteSpace(stderr) ? stdout.Trim() : stderr.Trim();
        }

        TryDelete(tempPath);
        var extra = (lastError ?? string.Empty).Contains("Operating system error 5", StringComparison.OrdinalIgnoreCase)
            ? " SQL Server is not allowed to write to this folder. In Settings, choose a database backup folder directly on C: or another drive, or give the SQL Server service account write access to the folder."
            : string.Empty;
        throw new InvalidOperationException($"MSSQL {suffix} backup failed for '{dbName}': {lastError}{extra}");
    }

    /// <summary>
    /// Gzips the staged dump into the destination folder under finalName, or under a numbered
    /// variant if that name is taken. The staged file is then deleted, and its folder too once
    /// empty. Throws if the result is missing or zero bytes.
    /// </summary>
    private static async Task<string> CompressToFinalAsync(
        string sourcePath,
        string destinationDirectory,
        string finalName,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destinationDirectory);
        var finalPath = Path.Combine(destinationDirectory, finalName);
        if (File.Exists(finalPath))
        {
            finalPath = EnsureUniqueVersionedName(destinationDirectory, finalName);
        }

        await using (var input = File.OpenRead(sourcePath))
        await using (var output = File.Create(finalPath))
        {
            // leaveOpen keeps the file stream alive after the GZipStream is disposed, which is
            // when the gzip trailer is written. The flush that follows pushes the trailer to disk
            // before the file closes.
            await using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
            {
                await input.CopyToAsync(gzip, cancellationToken);
            }

            await output.FlushAsync(cancellationToken);
        }

        // The staging folder is removed only when nothing else is left in it, and any deletion
        // error is ignored.
        TryDelete(sourcePath);
        TryDeleteEmptyDirectory(Path.GetDirectoryName(sourcePath));
        EnsureFileExistsAndNotZero(finalPath, "Compressed artifact is empty.");
        return finalPath;
    }

    /// <summary>
    /// Uploads each artifact under a key that mirrors its path below the backup root, prefixed with
    /// dbbackup/. For example, root\Main\mssql\localhost\Sales\FULL\x.bak.gz becomes
    /// dbbackup/Main/mssql/localhost/Sales/FULL/x.bak.gz. Providers azureblob and azure, in any
    /// casing, go to the Azure container named by BucketName; every other provider goes through the
    /// S3 client. The first failure stops the loop and propagates to the caller.
    /// </summary>
    private static async Task UploadArtifactsAsync(
        StoredAppConfig config,
        string dbBackupRoot,
        IReadOnlyList<string> artifactPaths,
        Action<DatabaseBackupWorkerEvent>? onProgress,
        CancellationToken cancellationToken)
    {
        foreach (var artifactPath in artifactPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(dbBackupRoot, artifactPath).Replace("\\", "/");
            var key = "dbbackup/" + relative;

            EmitDbProgress(onProgress, "status", "Uploading DB artifact: " + relative, string.Empty, "Upload", "upload");

            if (string.Equals(config.Provider, "azureblob", StringComparison.OrdinalIgnoreCase)
                || string.Equals(config.Provider, "azure", StringComparison.OrdinalIgnoreCase))
            {
                // A container client is created for each artifact, and the blob gets a gzip
                // content type.
                var blobClient = NativeStorageSupport.CreateAzureContainerClient(config, config.BucketName.Trim()).GetBlobClient(key);
                await using var stream = File.OpenRead(artifactPath);
                await blobClient.UploadAsync(stream, new BlobUploadOptions
                {
                    HttpHeaders = new BlobHttpHeaders
                    {
                        ContentType = "application/gzip"
                    }
                }, cancellationToken);
            }
            else
            {
                using var client = NativeStorageSupport.CreateS3Client(config);
                await using var stream = File.OpenRead(artifactPath);
                // AutoCloseStream is off because the await using above already owns and disposes
                // the file stream.
                await client.PutObjectAsync(new PutObjectRequest
                {
                    BucketName = config.BucketName.Trim(),
                    Key = key,
                    InputStream = stream,
                    AutoCloseStream = false,
                    ContentType = "application/gzip"
                }, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Turns a stored record into the payload shape and fills defaults for anything missing. The
    /// defaults are type mssql, host localhost, the type's default port when the port is 0 or
    /// negative, four kept full chains and the default schedule values. The password is decrypted
    /// here, and one that cannot be decrypted becomes an empty string.
    /// </summary>
    private static DatabaseBackupProfilePayload MapStoredToPayload(NativeDbProfileRecord record)
    {
        var fullSchedule = record.FullSchedule;
        var diffSchedule = record.DiffSchedule;

        return new DatabaseBackupProfilePayload
        {
            ProfileId = record.ProfileId ?? string.Empty,
            Name = record.Name ?? string.Empty,
            DbType = string.IsNullOrWhiteSpace(record.DbType) ? "mssql" : record.DbType!,
            Host = record.Host ?? "localhost",
            Port = record.Port <= 0 ? GetDefaultPort(record.DbType) : record.Port,
            Username = record.Username ?? string.Empty,
            Password = Unprotect(record.Password),
            Instance = record.Instance ?? string.Empty,
            MysqldumpPath = record.MysqldumpPath ?? string.Empty,
            PgDumpPath = record.PgDumpPath ?? string.Empty,
            SqlcmdPath = record.SqlcmdPath ?? string.Empty,
            IncludeAllDatabases = record.IncludeAllDatabases,
            Databases = record.Databases ?? new List<string>(),
            KeepFullChains = record.KeepFullChains <= 0 ? 4 : record.KeepFullChains,
            DiffEnabled = record.DiffEnabled,
            FullIntervalDays = fullSchedule is null || fullSchedule.IntervalMinutes <= 0 ? 1 : fullSchedule.IntervalMinutes,
            DiffIntervalMinutes = diffSchedule is null || diffSchedule.IntervalMinutes <= 0 ? 60 : diffSchedule.IntervalMinutes,
            FullScheduleKind = string.IsNullOrWhiteSpace(fullSchedule?.Kind) ? "daily" : fullSchedule.Kind!,
            FullScheduleTime = string.IsNullOrWhiteSpace(fullSchedule?.TimeHhmm) ? "02:00" : fullSchedule.TimeHhmm!,
            DiffScheduleKind = string.IsNullOrWhiteSpace(diffSchedule?.Kind) ? "interval" : diffSchedule.Kind!
        };
    }

    /// <summary>
    /// Builds the stored record for saving. The password is encrypted, the full schedule is always
    /// stored as enabled, and the diff schedule's enabled flag follows DiffEnabled. Blank schedule
    /// kinds and times, and non-positive intervals, get the same defaults that loading applies.
    /// </summary>
    private static NativeDbProfileRecord MapPayloadToStored(DatabaseBackupProfilePayload payload)
    {
        return new NativeDbProfileRecord
        {
            ProfileId = payload.ProfileId,
            Name = payload.Name,
            DbType = payload.DbType,
            Host = payload.Host,
            Port = payload.Port,
            Username = payload.Username,
            Password = Protect(payload.Password),
            Instance = payload.Instance,
            MysqldumpPath = payload.MysqldumpPath,
            PgDumpPath = payload.PgDumpPath,
            SqlcmdPath = payload.SqlcmdPath,
            IncludeAllDatabases = payload.IncludeAllDatabases,
            Databases = payload.Databases ?? new List<string>(),
            KeepFullChains = payload.KeepFullChains,
            DiffEnabled = payload.DiffEnabled,
            FullSchedule = new NativeDbScheduleRecord
            {
                Enabled = true,
                Kind = string.IsNullOrWhiteSpace(payload.FullScheduleKind) ? "daily" : payload.FullScheduleKind,
                TimeHhmm = string.IsNullOrWhiteSpace(payload.FullScheduleTime) ? "02:00" : payload.FullScheduleTime,
                IntervalMinutes = payload.FullIntervalDays <= 0 ? 1 : payload.FullIntervalDays
            },
            DiffSchedule = new NativeDbScheduleRecord
            {
                Enabled = payload.DiffEnabled,
                Kind = string.IsNullOrWhiteSpace(payload.DiffScheduleKind) ? "interval" : payload.DiffScheduleKind,
                IntervalMinutes = payload.DiffIntervalMinutes <= 0 ? 60 : payload.DiffIntervalMinutes
            }
        };
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first, so all of them are reported
    /// together. Username may be blank only for SQL Server, where a blank username leads to
    /// integrated authentication in the sqlcmd calls. The tool check follows the same type dispatch
    /// as discovery, so anything other than mysql or postgres is checked as SQL Server.
    /// </summary>
    private static List<string> ValidateDiscoveryProfile(DatabaseBackupProfilePayload profile)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(profile.Host))
        {
            errors.Add("Host is required.");
        }
        if (string.IsNullOrWhiteSpace(profile.Username))
        {
            var db = (profile.DbType ?? string.Empty).Trim();
            if (!string.Equals(db, "mssql", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("Username is required.");
            }
        }
        // The pattern rejects 0, negative values and anything above 65535.
        if (profile.Port is < 1 or > 65535)
        {
            errors.Add("Port must be between 1 and 65535.");
        }

        if (string.Equals((profile.DbType ?? string.Empty).Trim(), "mysql", StringComparison.OrdinalIgnoreCase))
        {
            var mysqldump = ResolveMysqldumpPath(profile.MysqldumpPath);
            if (string.IsNullOrWhiteSpace(mysqldump) || !File.Exists(mysqldump))
            {
                errors.Add("mysqldump not found: " + mysqldump);
            }
        }
        else if (string.Equals((profile.DbType ?? string.Empty).Trim(), "postgres", StringComparison.OrdinalIgnoreCase))
        {
            var psql = ResolvePostgresToolPath(profile.PgDumpPath, "psql.exe", "psql");
            if (string.IsNullOrWhiteSpace(psql) || !File.Exists(psql))
            {
                errors.Add("psql not found: " + psql);
            }
        }
        else
        {
            var sqlcmd = ResolveSqlcmdPath(profile.SqlcmdPath);
            if (string.IsNullOrWhiteSpace(sqlcmd) || !File.Exists(sqlcmd))
            {
                errors.Add("sqlcmd.exe not found: " + sqlcmd);
            }
        }

        return errors;
    }

    /// <summary>
    /// Returns a copy of the profile in which each tool path set in the config replaces the
    /// profile's own. A blank or missing config value keeps the profile's path. Databases is copied
    /// into a new list, so changing the copy's list leaves the caller's profile alone.
    /// </summary>
    private static DatabaseBackupProfilePayload ApplyGlobalToolPaths(DatabaseBackupProfilePayload profile, StoredAppConfig? config)
    {
        return new DatabaseBackupProfilePayload
        {
            ProfileId = profile.ProfileId,
            Name = profile.Name,
            DbType = profile.DbType,
            Host = profile.Host,
            Port = profile.Port,
            Username = profile.Username,
            Password = profile.Password,
            Instance = profile.Instance,
            MysqldumpPath = string.IsNullOrWhiteSpace(config?.MysqldumpPath) ? profile.MysqldumpPath : config.MysqldumpPath,
            PgDumpPath = string.IsNullOrWhiteSpace(config?.PgDumpPath) ? profile.PgDumpPath : config.PgDumpPath,
            SqlcmdPath = string.IsNullOrWhiteSpace(config?.SqlcmdPath) ? profile.SqlcmdPath : config.SqlcmdPath,
            IncludeAllDatabases = profile.IncludeAllDatabases,
            Databases = profile.Databases?.ToList() ?? new List<string>(),
            KeepFullChains = profile.KeepFullChains,
            DiffEnabled = profile.DiffEnabled,
            FullIntervalDays = profile.FullIntervalDays,
            DiffIntervalMinutes = profile.DiffIntervalMinutes,
            FullScheduleKind = profile.FullScheduleKind,
            FullScheduleTime = profile.FullScheduleTime,
            DiffScheduleKind = profile.DiffScheduleKind
        };
    }


    /// <summary>
    /// A trimmed root from settings wins. Otherwise the default is data\dbbackup beside the config
    /// file, or under the application's base directory when no directory can be taken from the
    /// config path.
    /// </summary>
    public static string ResolveDatabaseBackupRoot(StoredAppConfig? config, string configPath)
    {
        var configured = (config?.DatabaseBackupRootPath ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        var file = new FileInfo(configPath ?? string.Empty);
        var root = file.Directory?.FullName ?? AppContext.BaseDirectory;
        return Path.Combine(root, "data", "dbbackup");
    }

    /// <summary>
    /// Derives every path from the config file's folder: data\db_profiles.json for the profiles,
    /// the same name plus .lock for the marker file, and the backup root from
    /// ResolveDatabaseBackupRoot. Without a config object, the backup root is the default one under
    /// data.
    /// </summary>
    private static (string DataRoot, string ProfilesPath, string ProfilesLockPath, string DbBackupRoot) GetPaths(string configPath, StoredAppConfig? config = null)
    {
        var file = new FileInfo(configPath ?? string.Empty);
        var root = file.Directory?.FullName ?? AppContext.BaseDirectory;
        var dataRoot = Path.Combine(root, "data");
        var profilesPath = Path.Combine(dataRoot, "db_profiles.json");
        var profilesLockPath = profilesPath + ".lock";
        var dbBackupRoot = ResolveDatabaseBackupRoot(config, configPath);
        return (dataRoot, profilesPath, profilesLockPath, dbBackupRoot);
    }

    /// <summary>
    /// Encrypts with Windows DPAPI in machine scope and stores the bytes as Base64. Machine scope
    /// lets any account on the same computer decrypt the value. Null or empty input, or any
    /// encryption error, gives an empty string, and that empty string is what gets saved.
    /// </summary>
    private static string Protect(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        try
        {
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(protectedBytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Reverses Protect. Blank input, bad Base64 or data that cannot be decrypted on this machine
    /// all give an empty password instead of an exception, so one bad record does not stop the
    /// profiles from loading.
    /// </summary>
    private static string Unprotect(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        try
        {
            var decrypted = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Unknown, blank or null types fall back to 1433, in line with the rest of the class, which
    /// treats any unrecognised type as SQL Server.
    /// </summary>
    public static int GetDefaultPort(string? dbType)
    {
        return (dbType ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "mysql" => 3306,
            "postgres" => 5432,
            _ => 1433
        };
    }

    /// <summary>
    /// Takes the text between the first and last backtick, so "-- Current Database: `shop`" gives
    /// shop. With fewer than two backticks the result is an empty string, which the caller filters
    /// out.
    /// </summary>
    private static string ParseMySqlDatabaseName(string currentDbLine)
    {
        var first = currentDbLine.IndexOf('`');
        var last = currentDbLine.LastIndexOf('`');
        if (first >= 0 && last > first)
        {
            return currentDbLine[(first + 1)..last].Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// An existing configured file wins. Otherwise every mysqldump.exe in a bin folder below MySQL,
    /// under both Program Files roots, is a candidate, and the one with the highest MySQL Server
    /// version in its path is chosen. If nothing is found, the normalised configured value is
    /// returned anyway, and callers then report it as not found.
    /// </summary>
    private static string? ResolveMysqldumpPath(string? configuredPath)
    {
        var normalized = NormalizeWindowsPath(configuredPath);
        if (!string.IsNullOrWhiteSpace(normalized) && File.Exists(normalized))
        {
            return normalized;
        }

        var candidates = new List<string>();
        var roots = new[]
        {
            Environment.GetEnvironmentVariable("ProgramFiles") ?? "C:\\Program Files",
            Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "C:\\Program Files (x86)"
        };

        foreach (var root in roots)
        {
            var mysqlRoot = Path.Combine(root, "MySQL");
            if (Directory.Exists(mysqlRoot))
            {
                candidates.AddRange(Directory
                    .EnumerateFiles(mysqlRoot, "mysqldump.exe", SearchOption.AllDirectories)
                    .Where(path => path.Contains("\\bin\\", StringComparison.OrdinalIgnoreCase)));
            }
        }

        var best = candidates
            .OrderByDescending(GetVersionKey)
            .FirstOrDefault();
        return best ?? normalized;
    }

    /// <summary>
    /// Tries the configured file first, then PATH and the SQL Server install folders through
    /// FindSqlcmd. When neither finds anything, the normalised configured value is returned.
    /// </summary>
    private static string? ResolveSqlcmdPath(string? configuredPath)
    {
        var normalized = NormalizeWindowsPath(configuredPath);
        if (!string.IsNullOrWhiteSpace(normalized) && File.Exists(normalized))
        {
            return normalized;
        }

        return FindSqlcmd() ?? normalized;
    }

    /// <summary>
    /// The configured value may be the wanted tool, its name without .exe, another file in the
    /// tool's folder, or the folder itself. Given an existing bin\pg_dump.exe and windowsName
    /// psql.exe, the file name does not match, so the sibling bin\psql.exe is returned when
    /// present. A folder value is joined with windowsName. Anything not resolved here goes to
    /// FindPostgresTool and then falls back to the configured value.
    /// </summary>
    private static string? ResolvePostgresToolPath(string? configuredPath, string windowsName, string portableName)
    {
        var normalized = NormalizeWindowsPath(configuredPath);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            if (File.Exists(normalized))
            {
                var fileName = Path.GetFileName(normalized);
                if (string.Equals(fileName, windowsName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fileName, portableName, StringComparison.OrdinalIgnoreCase))
                {
                    // A match on the name without .exe, such as psql, prefers psql.exe beside it.
                    // The file itself is kept when no such sibling exists.
                    if (string.Equals(fileName, windowsName, StringComparison.OrdinalIgnoreCase))
                    {
                        return normalized;
                    }

                    var sibling = Path.Combine(Path.GetDirectoryName(normalized) ?? string.Empty, windowsName);
                    if (File.Exists(sibling))
                    {
                        return sibling;
                    }

                    return normalized;
                }

                var preferred = Path.Combine(Path.GetDirectoryName(normalized) ?? string.Empty, windowsName);
                if (File.Exists(preferred))
                {
                    return preferred;
                }
            }
            else
            {
                var preferred = Path.Combine(normalized, windowsName);
                if (File.Exists(preferred))
                {
                    return preferred;
                }
            }
        }

        return FindPostgresTool(windowsName, portableName) ?? normalized;
    }

    /// <summary>
    /// Trims spaces and surrounding quotes. A value starting with a backslash gets the system drive
    /// in front, so \Tools\mysqldump.exe becomes C:\Tools\mysqldump.exe when SystemDrive is C:. C:
    /// is also used when that variable is unset.
    /// </summary>
    private static string NormalizeWindowsPath(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().Trim('"');
        if (normalized.StartsWith("\\"))
        {
            if (normalized.Length < 3 || normalized[1] != ':' || normalized[2] != '\\')
            {
                normalized = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + normalized;
            }
        }

        return normalized;
    }

    /// <summary>
    /// Sort key for mysqldump candidates: a path containing MySQL Server 8.0 yields version 8.0,
    /// which outranks 5.7. Paths without a parseable version get 0.0 and sort last.
    /// </summary>
    private static Version GetVersionKey(string path)
    {
        var match = Regex.Match(path, @"MySQL Server\s+(\d+(?:\.\d+)*)", RegexOptions.IgnoreCase);
        if (!match.Success || !Version.TryParse(match.Groups[1].Value, out var version))
        {
            return new Version(0, 0);
        }

        return version;
    }

    /// <summary>
    /// PATH wins. Otherwise the first Program Files root holding any sqlcmd.exe under Microsoft SQL
    /// Server decides, preferring paths that contain Tools\Binn and then the shortest path. Returns
    /// null when nothing is found.
    /// </summary>
    private static string? FindSqlcmd()
    {
        var path = FindOnPath("sqlcmd.exe");
        if (!string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        var roots = new[]
        {
            Environment.GetEnvironmentVariable("ProgramFiles") ?? "C:\\Program Files",
            Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "C:\\Program Files (x86)"
        };

        foreach (var root in roots)
        {
            var sqlServerRoot = Path.Combine(root, "Microsoft SQL Server");
            if (!Directory.Exists(sqlServerRoot))
            {
                continue;
            }

            var candidate = Directory
                .EnumerateFiles(sqlServerRoot, "sqlcmd.exe", SearchOption.AllDirectories)
                .OrderBy(p => p.Contains("Tools\\Binn", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(p => p.Length)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the server strings sqlcmd tries, in order, with duplicates removed ignoring case. For
    /// host localhost, instance INST and port 1433 the list is lpc:localhost\INST, localhost\INST,
    /// tcp:localhost,1433 and localhost. A blank host counts as localhost, and a port of 0 or less
    /// skips the tcp entry.
    /// </summary>
    private static List<string> BuildSqlServerTargets(DatabaseBackupProfilePayload profile)
    {
        var host = string.IsNullOrWhiteSpace(profile.Host) ? "localhost" : profile.Host.Trim();
        var instance = (profile.Instance ?? string.Empty).Trim();
        var targets = new List<string>();

        var localNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".",
            "localhost",
            "(local)"
        };
        // Comparing the host with this name means that giving the computer's own name also adds
        // the shared-memory lpc: target.
        var machineName = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? string.Empty;

        if (localNames.Contains(host) || string.Equals(host, machineName, StringComparison.OrdinalIgnoreCase))
        {
            targets.Add(string.IsNullOrWhiteSpace(instance) ? "lpc:localhost" : "lpc:localhost\\" + instance);
        }

        if (!string.IsNullOrWhiteSpace(instance))
        {
            targets.Add(host + "\\" + instance);
        }

        if (profile.Port > 0)
        {
            targets.Add($"tcp:{host},{profile.Port}");
        }

        targets.Add(host);

        return targets
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Searches PATH for the .exe name, then for the plain name. Failing that, it looks in each
    /// PostgreSQL folder under the Program Files roots for a version folder's bin\ tool. Candidates
    /// are ordered by descending path string, so with version folders 15 and 16 the tool under 16
    /// is chosen. Returns null when nothing is found.
    /// </summary>
    private static string? FindPostgresTool(string windowsName, string portableName)
    {
        var onPath = FindOnPath(windowsName) ?? FindOnPath(portableName);
        if (!string.IsNullOrWhiteSpace(onPath))
        {
            return onPath;
        }

        var roots = new[]
        {
            Environment.GetEnvironmentVariable("ProgramFiles") ?? "C:\\Program Files",
            Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "C:\\Program Files (x86)"
        };

        foreach (var root in roots)
        {
            var pgRoot = Path.Combine(root, "PostgreSQL");
            if (!Directory.Exists(pgRoot))
            {
                continue;
            }

            var candidates = Directory.EnumerateDirectories(pgRoot)
                .Select(dir => Path.Combine(dir, "bin", windowsName))
                .Where(File.Exists)
                .OrderByDescending(path => path);

            var candidate = candidates.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first PATH directory that contains the file. An entry that makes Path.Combine or
    /// File.Exists throw is skipped rather than ending the search.
    /// </summary>
    private static string? FindOnPath(string fileName)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                var candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// In the profile name, characters other than letters, digits, - and _ become underscores, and
    /// leading or trailing underscores are trimmed, so My DB #1 becomes My_DB__1. A name that ends
    /// up empty uses profile. The type is lower-cased, the host trimmed and the database name used
    /// as it is. The backup type is upper-cased, so the folders end in FULL and DIFF.
    /// </summary>
    private static string GetBackupDestinationDirectory(
        string dbBackupRoot,
        DatabaseBackupProfilePayload profile,
        string dbName,
        string backupType)
    {
        var profileFolder = new string((profile.Name ?? "profile")
            .Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_')
            .ToArray())
            .Trim('_');

        if (string.IsNullOrWhiteSpace(profileFolder))
        {
            profileFolder = "profile";
        }

        return Path.Combine(
            dbBackupRoot,
            profileFolder,
            (profile.DbType ?? "mssql").Trim().ToLowerInvariant(),
            (profile.Host ?? "localhost").Trim(),
            dbName,
            backupType.ToUpperInvariant());
    }

    /// <summary>
    /// Keeps the newest KeepFullChains FULL files, at least one, and deletes the older ones. It
    /// then deletes every DIFF older than the oldest kept FULL. With a setting of 2 and FULL files
    /// at times T3 &gt; T2 &gt; T1, T1 is deleted along with every DIFF stamped before T2. Nothing
    /// is removed when no FULL file has a parseable stamp, and delete errors are ignored.
    /// </summary>
    private static void ApplyRetention(DatabaseBackupProfilePayload profile, string dbName, string dbBackupRoot)
    {
        var keepFullChains = profile.KeepFullChains < 1 ? 1 : profile.KeepFullChains;
        var fullDir = GetBackupDestinationDirectory(dbBackupRoot, profile, dbName, "full");
        var diffDir = GetBackupDestinationDirectory(dbBackupRoot, profile, dbName, "diff");

        var fulls = ListVersionedFiles(fullDir);
        if (fulls.Count == 0)
        {
            return;
        }

        var kept = fulls.Take(keepFullChains).ToList();
        var old = fulls.Skip(keepFullChains).ToList();
        var oldestKeptFullTime = kept.Last().Timestamp;

        foreach (var (_, path) in old)
        {
            TryDelete(path);
        }

        foreach (var (ts, path) in ListVersionedFiles(diffDir))
        {
            if (ts < oldestKeptFullTime)
            {
                TryDelete(path);
            }
        }
    }

    /// <summary>
    /// Lists only files whose names carry a -v timestamp, newest first. Other files in the folder
    /// are ignored, so they count neither for the diff precondition nor for retention. A missing
    /// folder gives an empty list.
    /// </summary>
    private static List<(DateTime Timestamp, string Path)> ListVersionedFiles(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return new List<(DateTime, string)>();
        }

        return Directory
            .EnumerateFiles(directory)
            .Select(path => new { Path = path, Name = Path.GetFileName(path), Timestamp = ParseVersionTimestamp(Path.GetFileName(path)) })
            .Where(item => item.Timestamp is not null)
            .Select(item => (Timestamp: item.Timestamp!.Value, Path: item.Path))
            .OrderByDescending(item => item.Timestamp)
            .ToList();
    }

    /// <summary>
    /// Matches -v followed by yyyy-MM-dd-HHmmss, an optional three-digit suffix and a dot. A
    /// numbered name such as Sales-FULL-v, stamp, .bak-001.gz still matches because a dot follows
    /// the stamp. The value is parsed exactly and comes back with unspecified kind, like the local
    /// time used when naming.
    /// </summary>
    private static DateTime? ParseVersionTimestamp(string fileName)
    {
        var match = Regex.Match(fileName, @"-v(?<ts>\d{4}-\d{2}-\d{2}-\d{6})(?:-\d{3})?\.", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        if (!DateTime.TryParseExact(match.Groups["ts"].Value, "yyyy-MM-dd-HHmmss", null, System.Globalization.DateTimeStyles.None, out var ts))
        {
            return null;
        }

        return ts;
    }

    /// <summary>
    /// Inserts -001 through -999 before the last extension and returns the first free name. For
    /// example, Sales-FULL-v, stamp, .bak.gz becomes the same name with .bak-001.gz at the end. If
    /// all 999 are taken, a GUID name with the same extension is used, and that name carries no
    /// timestamp.
    /// </summary>
    private static string EnsureUniqueVersionedName(string destinationDirectory, string finalName)
    {
        var ext = Path.GetExtension(finalName);
        var baseName = finalName[..Math.Max(0, finalName.Length - ext.Length)];

        for (var i = 1; i < 1000; i++)
        {
            var next = Path.Combine(destinationDirectory, $"{baseName}-{i:000}{ext}");
            if (!File.Exists(next))
            {
                return next;
            }
        }

        return Path.Combine(destinationDirectory, $"{Guid.NewGuid():N}{ext}");
    }

    /// <summary>
    /// Any file under 32 bytes counts as failed output. The file is deleted before the exception,
    /// so no stub gets compressed or kept.
    /// </summary>
    private static void EnsureNotEmpty(string path, string errorMessage)
    {
        if (!File.Exists(path) || new FileInfo(path).Length < 32)
        {
            TryDelete(path);
            throw new InvalidOperationException(errorMessage);
        }
    }

    /// <summary>
    /// The check for the compressed artifact is looser: any non-zero length passes.
    /// </summary>
    private static void EnsureFileExistsAndNotZero(string path, string errorMessage)
    {
        if (!File.Exists(path) || new FileInfo(path).Length <= 0)
        {
            TryDelete(path);
            throw new InvalidOperationException(errorMessage);
        }
    }

    /// <summary>
    /// Deletes on a best-effort basis: a missing file or any error is ignored, so cleanup never
    /// replaces the exception that led to it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes the folder only when it holds no files or subfolders; errors are ignored.
    /// </summary>
    private static void TryDeleteEmptyDirectory(string? path)
    {
        try
        {
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing when no callback is given. The message is sent both as the event message and as
    /// the payload's Line.
    /// </summary>
    private static void EmitDbProgress(
        Action<DatabaseBackupWorkerEvent>? callback,
        string eventName,
        string message,
        string? profileId,
        string? profileName,
        string backupType)
    {
        callback?.Invoke(new DatabaseBackupWorkerEvent
        {
            EventName = eventName,
            Message = message,
            Payload = new DatabaseBackupWorkerPayload
            {
                ProfileId = profileId,
                ProfileName = profileName,
                BackupType = backupType,
                Line = message
            }
        });
    }

    /// <summary>
    /// Root object of db_profiles.json. Its JSON keys are fixed by the attributes, so they stay
    /// snake_case whatever naming policy is in use.
    /// </summary>
    private sealed class NativeDbProfilesDocument
    {
        [System.Text.Json.Serialization.JsonPropertyName("profiles")]
        public List<NativeDbProfileRecord> Profiles { get; init; } = new();
    }

    /// <summary>
    /// On-disk shape of one profile. As written by SaveProfilesAsync, Password holds either
    /// Protect's Base64 output or an empty string. Zero numbers and missing values are replaced
    /// with defaults when loading.
    /// </summary>
    private sealed class NativeDbProfileRecord
    {
        [System.Text.Json.Serialization.JsonPropertyName("profile_id")]
        public string? ProfileId { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string? Name { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("db_type")]
        public string? DbType { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("host")]
        public string? Host { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("port")]
        public int Port { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("username")]
        public string? Username { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("password")]
        public string? Password { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("instance")]
        public string? Instance { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("mysqldump_path")]
        public string? MysqldumpPath { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("pg_dump_path")]
        public string? PgDumpPath { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("sqlcmd_path")]
        public string? SqlcmdPath { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("include_all_databases")]
        public bool IncludeAllDatabases { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("databases")]
        public List<string>? Databases { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("keep_full_chains")]
        public int KeepFullChains { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("diff_enabled")]
        public bool DiffEnabled { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("full_schedule")]
        public NativeDbScheduleRecord? FullSchedule { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("diff_schedule")]
        public NativeDbScheduleRecord? DiffSchedule { get; init; }
    }

    /// <summary>
    /// Stored schedule settings for one backup type. This file only maps them to and from the
    /// payload and does not act on them.
    /// </summary>
    private sealed class NativeDbScheduleRecord
    {
        [System.Text.Json.Serialization.JsonPropertyName("enabled")]
        public bool Enabled { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("kind")]
        public string? Kind { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("time_hhmm")]
        public string? TimeHhmm { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("interval_minutes")]
        public int IntervalMinutes { get; init; }
    }
}
