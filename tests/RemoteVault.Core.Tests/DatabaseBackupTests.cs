/*
 * Tests database backup profiles and runs. It covers saving and loading profiles without the
 * password in plain text, discovering databases for each server kind, and full and differential
 * dumps written as gzip files in a per-profile folder tree and uploaded under dbbackup/. It also
 * covers retention of full chains and refusal of a relative backup root. Server ports and tool
 * paths come from RV_TEST_* environment variables. SQL Server data comes from the folder that the
 * constructor sets in RV_SQLSERVER_DATA.
 */
using System.IO.Compression;
using RemoteVault.Core.Services;
using Xunit;
using static RemoteVault.Core.Tests.StorageFixture;

namespace RemoteVault.Core.Tests;

/// <summary>
/// Database backups against the MariaDB and PostgreSQL servers that scripts/test.sh starts
/// (user rvtest, database rvshop with table rv_orders) and the SQL Server stand-in stubs/sqlcmd.
/// </summary>
public sealed class DatabaseBackupTests
{
    /// <summary>
    /// One password serves the MariaDB, PostgreSQL and SQL Server logins, so a single string check
    /// covers every profile.
    /// </summary>
    private const string Password = "rv-pass";
    /// <summary>
    /// Field initializers run before the constructor body, so both fields are built before
    /// ResetAppData. Each test then writes fresh settings through SaveSettingsAsync.
    /// </summary>
    private readonly NativeDatabaseBackupService _service = new(TestEnvironment.OperationHistoryStore());
    private readonly string _configPath = TestEnvironment.ConfigStore().ConfigPath;

    public DatabaseBackupTests()
    {
        TestEnvironment.ResetAppData();
        // Each subfolder of this data folder is a database, which is why discovery later returns
        // hr and shopdb. The orders.mdf file inside shopdb is what the full SQL Server dump later
        // contains.
        var sqlServerData = TestEnvironment.NewFolder("sqlserver");
        StorageFixture.Write(sqlServerData, "shopdb/orders.mdf", "orders table pages");
        Directory.CreateDirectory(Path.Combine(sqlServerData, "hr"));
        Environment.SetEnvironmentVariable("RV_SQLSERVER_DATA", sqlServerData);
        // The SQL Server login is given as user and password joined by a colon, matching the sa
        // account and password of SqlServerProfile.
        Environment.SetEnvironmentVariable("RV_SQLSERVER_LOGIN", "sa:" + Password);
    }

    /// <summary>
    /// Throws with the variable's name when it is unset, instead of letting a null reach int.Parse
    /// or a tool path setting.
    /// </summary>
    private static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException(name + " is not set: run the tests through scripts/test.sh.");

    /// <summary>
    /// Each profile builder creates a new random ProfileId per call, so two profiles built in one
    /// test are separate entries.
    /// </summary>
    private static DatabaseBackupProfilePayload MySqlProfile(string name = "Shop MariaDB") => new()
    {
        ProfileId = Guid.NewGuid().ToString("N"), Name = name, DbType = "mysql", Host = "127.0.0.1",
        Port = int.Parse(Env("RV_TEST_MYSQL_PORT")), Username = "rvtest", Password = Password, Databases = ["rvshop"]
    };

    private static DatabaseBackupProfilePayload PostgresProfile() => new()
    {
        ProfileId = Guid.NewGuid().ToString("N"), Name = "Shop Postgres", DbType = "postgres", Host = "127.0.0.1",
        Port = int.Parse(Env("RV_TEST_PG_PORT")), Username = "rvtest", Password = Password, Databases = ["rvshop"]
    };

    /// <summary>
    /// Only the SQL Server profile sets DiffEnabled and KeepFullChains. The retention test lowers
    /// KeepFullChains to 1.
    /// </summary>
    private static DatabaseBackupProfilePayload SqlServerProfile(int keepFullChains = 4) => new()
    {
        ProfileId = Guid.NewGuid().ToString("N"), Name = "Shop SQL", DbType = "mssql", Host = "localhost",
        Port = 1433, Username = "sa", Password = Password, Databases = ["shopdb"], KeepFullChains = keepFullChains, DiffEnabled = true
    };

    /// <summary>
    /// Saves a config for a new versioned bucket with database backups enabled and dump tool paths
    /// taken from the environment. backupRoot defaults to a new absolute test folder. sqlcmdPath
    /// lets a test swap in its own wrapper script.
    /// </summary>
    private async Task<(string BackupRoot, string Bucket)> SaveSettingsAsync(string? backupRoot = null, string? sqlcmdPath = null)
    {
        var bucket = await CreateVersionedBucketAsync();
        backupRoot ??= TestEnvironment.NewFolder("dbbackup");
        var s3 = S3Settings(bucket, Folder(MakeSource("docs"), "docs"));
        await SaveAsync(new StoredAppConfig
        {
            Provider = s3.Provider, BucketName = bucket, Endpoint = s3.Endpoint, AccessKey = s3.AccessKey, SecretKey = s3.SecretKey,
            BackupFolders = s3.BackupFolders, EnableDatabaseBackups = true, DatabaseBackupRootPath = backupRoot,
            MysqldumpPath = Env("RV_TEST_MYSQLDUMP"), PgDumpPath = Env("RV_TEST_PG_DUMP"), SqlcmdPath = sqlcmdPath ?? Env("RV_TEST_SQLCMD")
        });
        return (backupRoot, bucket);
    }

    private Task<DatabaseBackupRunResult> RunAsync(string backupType, params DatabaseBackupProfilePayload[] profiles) =>
        _service.RunNowAsync(new DatabaseBackupRunRequest { ConfigPath = _configPath, BackupType = backupType, Profiles = profiles.ToList() });

    /// <summary>
    /// Follows the local artifact layout: root, then profile name with spaces turned to
    /// underscores, db type, host, database and FULL or DIFF. For example, "Shop SQL" on localhost
    /// for shopdb gives Shop_SQL/mssql/localhost/shopdb/FULL, holding the .gz files.
    /// </summary>
    private static string[] Artifacts(string backupRoot, DatabaseBackupProfilePayload profile, string db, string kind) =>
        Directory.GetFiles(Path.Combine(backupRoot, profile.Name.Replace(' ', '_'), profile.DbType, profile.Host, db, kind), "*.gz");

    /// <summary>
    /// Decompresses a whole .gz artifact to text so a test can search the dump for a table or file
    /// name.
    /// </summary>
    private static string Gunzip(string path)
    {
        using var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
        using var reader = new StreamReader(gzip);
        return reader.ReadToEnd();
    }

    [Fact]
    public async Task Saved_profiles_load_back_with_the_password_kept_protected_and_are_locked()
    {
        await SaveSettingsAsync();
        var saved = await _service.SaveProfilesAsync(_configPath, [MySqlProfile(), SqlServerProfile()]);
        Assert.True(saved.IsSuccess, saved.Message);
        Assert.True(saved.IsLocked);

        // The saved profiles file must not contain the password as plain text, yet loading must
        // return it unchanged.
        Assert.DoesNotContain(Password, await File.ReadAllTextAsync(BackupStorageLayout.DbProfilesPath));

        var loaded = await _service.LoadProfilesAsync(_configPath);
        Assert.True(loaded.IsSuccess, loaded.Message);
        Assert.True(loaded.IsLocked);
        Assert.Equal(["Shop MariaDB", "Shop SQL"], loaded.Profiles.Select(p => p.Name));
        Assert.All(loaded.Profiles, p => Assert.Equal(Password, p.Password));
        Assert.Equal(["rvshop"], loaded.Profiles[0].Databases);
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task Discover_lists_the_databases_of_each_server_kind()
    {
        // sqlcmd behind a script that keeps its command lines, as a process listing shows them.
        var sqlcmd = Path.Combine(TestEnvironment.NewFolder("sqlcmd"), "sqlcmd");
        // The wrapper appends its argument list to a .log file next to itself, then execs the
        // configured sqlcmd with the same arguments. The log shows what a process listing would
        // reveal.
        File.WriteAllText(sqlcmd, $"#!/bin/sh\necho \"$*\" >> \"$0.log\"\nexec \"{Env("RV_TEST_SQLCMD")}\" \"$@\"\n");
        // The script needs execute permission to be started. SetUnixFileMode is not available on
        // Windows, hence the UnsupportedOSPlatform attribute on this test.
        File.SetUnixFileMode(sqlcmd, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await SaveSettingsAsync(sqlcmdPath: sqlcmd);

        var mysql = await _service.DiscoverDatabasesAsync(_configPath, MySqlProfile());
        Assert.True(mysql.IsSuccess, mysql.Message);
        Assert.Contains("rvshop", mysql.Databases);

        var postgres = await _service.DiscoverDatabasesAsync(_configPath, PostgresProfile());
        Assert.True(postgres.IsSuccess, postgres.Message);
        Assert.Contains("rvshop", postgres.Databases);

        var sqlServer = await _service.DiscoverDatabasesAsync(_configPath, SqlServerProfile());
        Assert.True(sqlServer.IsSuccess, sqlServer.Message);
        // SQL Server databases are the subfolders of the data folder, expected exactly as hr then
        // shopdb.
        Assert.Equal(["hr", "shopdb"], sqlServer.Databases);
        // The password must not appear in any logged sqlcmd command line, so it has to reach
        // sqlcmd without being passed as an argument.
        Assert.DoesNotContain(Password, File.ReadAllText(sqlcmd + ".log"));

        // A named instance on this machine, while the default instance runs too.
        var named = TestEnvironment.NewFolder("sqlserver-shop");
        Directory.CreateDirectory(Path.Combine(named, "payroll"));
        // For the instance SHOP the data folder comes from RV_SQLSERVER_DATA_SHOP. Discovery must
        // then return payroll only, not the default instance's databases.
        Environment.SetEnvironmentVariable("RV_SQLSERVER_DATA_SHOP", named);
        var instanceProfile = SqlServerProfile();
        instanceProfile.Instance = "SHOP";
        var instance = await _service.DiscoverDatabasesAsync(_configPath, instanceProfile);
        Assert.True(instance.IsSuccess, instance.Message);
        Assert.Equal(["payroll"], instance.Databases);
    }

    [Fact]
    public async Task Discover_refuses_a_profile_without_host_username_or_valid_port()
    {
        await SaveSettingsAsync();
        var profile = MySqlProfile();
        profile.Host = " ";
        profile.Username = "";
        // Three faults at once: a blank host, an empty username and a port above 65535. All three
        // messages come back together, one per line in that order, with exit code 3.
        profile.Port = 70000;

        var result = await _service.DiscoverDatabasesAsync(_configPath, profile);

        Assert.False(result.IsSuccess);
        Assert.Equal(3, result.ExitCode);
        Assert.Equal(
            string.Join(Environment.NewLine, "Host is required.", "Username is required.", "Port must be between 1 and 65535."),
            result.Message);
    }

    [Fact]
    public async Task Full_backup_of_each_kind_writes_a_gzipped_dump_and_uploads_it()
    {
        var (backupRoot, bucket) = await SaveSettingsAsync();
        var mysql = MySqlProfile();
        var postgres = PostgresProfile();
        var sqlServer = SqlServerProfile();

        var result = await RunAsync("full", mysql, postgres, sqlServer);

        Assert.True(result.IsSuccess, result.Message);
        Assert.Contains("rv_orders", Gunzip(Assert.Single(Artifacts(backupRoot, mysql, "rvshop", "FULL"))));
        Assert.Contains("rv_orders", Gunzip(Assert.Single(Artifacts(backupRoot, postgres, "rvshop", "FULL"))));
        // The MariaDB and PostgreSQL dumps contain the rv_orders table. The SQL Server dump
        // contains the orders.mdf name from the data folder.
        Assert.Contains("orders.mdf", Gunzip(Assert.Single(Artifacts(backupRoot, sqlServer, "shopdb", "FULL"))));

        var keys = await ListKeysAsync(bucket);
        // There is one upload per profile under the dbbackup/ prefix, reusing the local folder
        // layout. The SQL Server file name starts with the database name, "-FULL-v".
        Assert.Equal(3, keys.Count(k => k.StartsWith("dbbackup/", StringComparison.Ordinal) && k.EndsWith(".gz", StringComparison.Ordinal)));
        Assert.Contains(keys, k => k.StartsWith("dbbackup/Shop_SQL/mssql/localhost/shopdb/FULL/shopdb-FULL-v", StringComparison.Ordinal));

        var activity = Assert.Single((await TestEnvironment.OperationHistoryStore().LoadAsync()).Entries);
        // One run over three profiles logs a single activity entry, with category dbbackup and
        // action full.
        Assert.Equal(("dbbackup", "full", "success"), (activity.Category, activity.Action, activity.Status));
    }

    [Fact]
    public async Task Differential_needs_a_sql_server_profile_and_a_full_backup_first()
    {
        var (backupRoot, _) = await SaveSettingsAsync();
        var sqlServer = SqlServerProfile();

        // A diff request for a non-MSSQL profile fails that profile's single result with a fixed
        // message.
        var notSqlServer = await RunAsync("diff", MySqlProfile());
        Assert.False(notSqlServer.IsSuccess);
        Assert.Equal("Differential backups are only available for MSSQL profiles.", Assert.Single(notSqlServer.Results).Message);

        // A diff for SQL Server with no full backup yet also fails and asks for a FULL backup
        // first. Once a full run succeeds, the diff writes one DIFF artifact.
        var noFull = await RunAsync("diff", sqlServer);
        Assert.False(noFull.IsSuccess);
        Assert.Contains("Please run a FULL backup first", Assert.Single(noFull.Results).Message);

        Assert.True((await RunAsync("full", sqlServer)).IsSuccess);
        var diff = await RunAsync("diff", sqlServer);

        Assert.True(diff.IsSuccess, diff.Message);
        Assert.Single(Artifacts(backupRoot, sqlServer, "shopdb", "DIFF"));
    }

    [Fact]
    public async Task Retention_keeps_only_the_newest_full_chains()
    {
        var (backupRoot, _) = await SaveSettingsAsync();
        // With KeepFullChains 1, a second full run must leave exactly one FULL file, and it must
        // differ from the first.
        var sqlServer = SqlServerProfile(keepFullChains: 1);
        Assert.True((await RunAsync("full", sqlServer)).IsSuccess);
        var first = Assert.Single(Artifacts(backupRoot, sqlServer, "shopdb", "FULL"));
        // Waits over a second so the second full run starts in a later second than the first.
        await Task.Delay(1100);

        Assert.True((await RunAsync("full", sqlServer)).IsSuccess);

        var kept = Assert.Single(Artifacts(backupRoot, sqlServer, "shopdb", "FULL"));
        Assert.NotEqual(first, kept);
    }

    [Fact]
    public async Task Relative_backup_folder_stops_the_run_before_any_tool_runs()
    {
        // A relative path is saved as the database backup root.
        await SaveSettingsAsync(backupRoot: Path.Combine("relative", "dbbackup"));

        var result = await RunAsync("full", SqlServerProfile());

        // The relative root stops the run with exit code -6 and a message asking to change the
        // folder in Settings. The results list is empty, so no profile was processed.
        Assert.Equal(-6, result.ExitCode);
        Assert.Contains("must be a full path", result.Message);
        Assert.Contains("Change the folder in Settings", result.Message);
        Assert.Empty(result.Results);
    }
}
