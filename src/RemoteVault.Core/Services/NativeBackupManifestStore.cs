/*
 * Keeps a SQLite manifest of the files found by each backup run and of what was last uploaded for
 * each one. A run takes a new id from BeginRun. The scan is recorded with UpsertScanMany, stamping
 * rows with that id. GetManyUploaded lets the caller compare current files with their recorded
 * upload state, and MarkUploadedMany records finished uploads. EndRun then drops every row the run
 * did not see. All methods share one open connection, so the store's lifetime is the connection's.
 * EndRun must come only after every scan row for the run is written, or files still present are
 * removed.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RemoteVault.Core.Services;

public sealed class NativeBackupManifestStore : IDisposable
{
    private readonly SqliteConnection _connection;

    public NativeBackupManifestStore(string databasePath)
    {
        // Creates the database's folder first, since ReadWriteCreate makes the file but not
        // missing parent directories.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        _connection = new SqliteConnection(builder.ToString());
        _connection.Open();
        InitializeSchema();
    }

    /// <summary>
    /// Increments the persisted run counter in one transaction, so the read and the write cannot
    /// interleave with another writer; on a fresh database the seeded '0' makes the first run id 1.
    /// </summary>
    public int BeginRun()
    {
        using var tx = _connection.BeginTransaction();
        int nextId;
        using (var read = _connection.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT value FROM meta WHERE key='run_id';";
            // A missing or non-numeric value falls back to 1 rather than throwing.
            nextId = int.TryParse(read.ExecuteScalar()?.ToString(), out var current) ? current + 1 : 1;
        }

        using (var update = _connection.CreateCommand())
        {
            update.Transaction = tx;
            update.CommandText = "UPDATE meta SET value=$value WHERE key='run_id';";
            update.Parameters.AddWithValue("$value", nextId.ToString());
            update.ExecuteNonQuery();
            tx.Commit();
        }
        return nextId;
    }

    /// <summary>
    /// Returns only rows whose last upload succeeded, keyed by exact path; paths with no row or
    /// with uploaded_ok = 0 are simply absent, and NULL upload columns read as 0.
    /// </summary>
    public Dictionary<string, UploadedManifestRow> GetManyUploaded(IReadOnlyList<string> relPaths)
    {
        var map = new Dictionary<string, UploadedManifestRow>(StringComparer.Ordinal);
        if (relPaths.Count == 0)
        {
            return map;
        }

        // Queries in batches of 500 to keep each IN list's parameter count bounded: 1200 paths run
        // three queries covering 500, 500 and 200 paths.
        for (var offset = 0; offset < relPaths.Count; offset += 500)
        {
            var chunk = relPaths.Skip(offset).Take(500).ToArray();
            using var cmd = _connection.CreateCommand();
            var parameters = new List<string>(chunk.Length);
            for (var index = 0; index < chunk.Length; index++)
            {
                var paramName = $"$p{index}";
                parameters.Add(paramName);
                cmd.Parameters.AddWithValue(paramName, chunk[index]);
            }

            cmd.CommandText = "SELECT rel, uploaded_size, uploaded_mtime_ns FROM files WHERE rel IN (" + string.Join(",", parameters) + ") AND uploaded_ok = 1;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Duplicate input paths return one row, so the map keeps a single entry per path.
                map[reader.GetString(0)] = new UploadedManifestRow
                {
                    Size = reader.IsDBNull(1) ? 0L : reader.GetInt64(1),
                    ModifiedTimeNs = reader.IsDBNull(2) ? 0L : reader.GetInt64(2)
                };
            }
        }

        return map;
    }

    /// <summary>
    /// An insert starts a new path as not uploaded; a conflict updates only the scan columns, so
    /// upload state from earlier runs survives a rescan.
    /// </summary>
    public void UpsertScanMany(IEnumerable<ManifestScanRow> rows)
    {
        using var tx = _connection.BeginTransaction();
        foreach (var row in rows)
        {
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO files(
    rel, size, mtime_ns, last_seen_run,
    uploaded_size, uploaded_mtime_ns, uploaded_ok, uploaded_run)
VALUES($rel, $size, $mtimeNs, $lastSeenRun, NULL, NULL, 0, NULL)
ON CONFLICT(rel) DO UPDATE SET
    size = excluded.size,
    mtime_ns = excluded.mtime_ns,
    last_seen_run = excluded.last_seen_run;";
            cmd.Parameters.AddWithValue("$rel", row.RelativePath);
            cmd.Parameters.AddWithValue("$size", row.Size);
            cmd.Parameters.AddWithValue("$mtimeNs", row.ModifiedTimeNs);
            cmd.Parameters.AddWithValue("$lastSeenRun", row.LastSeenRun);
            cmd.ExecuteNonQuery();
        }
        // Commits the whole batch at once; if any row fails, the transaction is disposed
        // uncommitted and no rows of the batch are kept.
        tx.Commit();
    }

    /// <summary>
    /// Removes rows stamped with any other run id, including rows that were uploaded, so files
    /// missing from this run's scan leave the manifest.
    /// </summary>
    public void EndRun(int runId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "DELETE FROM files WHERE last_seen_run <> $runId;";
        cmd.Parameters.AddWithValue("$runId", runId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Updates by path only, so a path with no scan row is skipped silently; the scan must be
    /// upserted before its uploads are marked.
    /// </summary>
    public void MarkUploadedMany(IEnumerable<ManifestUploadedRow> rows, int runId)
    {
        using var tx = _connection.BeginTransaction();
        foreach (var row in rows)
        {
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"UPDATE files
SET uploaded_size = $size,
    uploaded_mtime_ns = $mtimeNs,
    uploaded_ok = 1,
    uploaded_run = $runId
WHERE rel = $rel;";
            cmd.Parameters.AddWithValue("$size", row.Size);
            cmd.Parameters.AddWithValue("$mtimeNs", row.ModifiedTimeNs);
            cmd.Parameters.AddWithValue("$runId", runId);
            cmd.Parameters.AddWithValue("$rel", row.RelativePath);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Every statement is idempotent (IF NOT EXISTS, INSERT OR IGNORE), so opening an existing
    /// database keeps its data and its run counter.
    /// </summary>
    private void InitializeSchema()
    {
        // WAL with synchronous NORMAL lets readers run during writes and cuts the number of disk
        // syncs per commit.
        ExecuteNonQuery("PRAGMA journal_mode=WAL;");
        ExecuteNonQuery("PRAGMA synchronous=NORMAL;");
        ExecuteNonQuery("PRAGMA temp_store=MEMORY;");
        ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS files (
    rel TEXT PRIMARY KEY,
    size INTEGER NOT NULL,
    mtime_ns INTEGER NOT NULL,
    last_seen_run INTEGER NOT NULL,
    uploaded_size INTEGER,
    uploaded_mtime_ns INTEGER,
    uploaded_ok INTEGER NOT NULL DEFAULT 0,
    uploaded_run INTEGER
);");
        ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS meta (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);");
        ExecuteNonQuery("INSERT OR IGNORE INTO meta(key, value) VALUES('run_id', '0');");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_files_last_seen ON files(last_seen_run);");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_files_uploaded_ok ON files(uploaded_ok);");
    }

    private void ExecuteNonQuery(string sql)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        _connection.Dispose();
    }
}

public sealed class ManifestScanRow
{
    public string RelativePath { get; init; } = string.Empty;
    public long Size { get; init; }
    public long ModifiedTimeNs { get; init; }
    public int LastSeenRun { get; init; }
}

public sealed class ManifestUploadedRow
{
    public string RelativePath { get; init; } = string.Empty;
    public long Size { get; init; }
    public long ModifiedTimeNs { get; init; }
}

public sealed class UploadedManifestRow
{
    public long Size { get; init; }
    public long ModifiedTimeNs { get; init; }
}
