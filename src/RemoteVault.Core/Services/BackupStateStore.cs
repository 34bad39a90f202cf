/*
 * Loads and saves backup history and last status as two JSON files under
 * BackupStorageLayout.RootDirectory. Writes go through a temporary file, and loads treat a missing
 * or blank file as nothing saved.
 */
using System.Text.Json;

namespace RemoteVault.Core.Services;

public sealed class BackupStateStore : IBackupStateStore
{
    /// <summary>
    /// Shared options: output is indented, and property names match without regard to case when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public async Task<BackupStateSnapshot> LoadAsync(CancellationToken cancellationToken = default)
    {
        var history = await ReadAsync<List<BackupHistoryEntry>>(BackupStorageLayout.HistoryPath, cancellationToken);
        var status = await ReadAsync<BackupStatusSnapshot>(BackupStorageLayout.StatusPath, cancellationToken);

        // A status whose Time is blank, such as one read from "{}", is turned into null, so
        // callers see "no backup yet".
        return new BackupStateSnapshot
        {
            History = history ?? [],
            Status = string.IsNullOrWhiteSpace(status?.Time) ? null : status
        };
    }

    public async Task SaveAsync(IReadOnlyList<BackupHistoryEntry> history, BackupStatusSnapshot status, CancellationToken cancellationToken = default)
    {
        // The directory must exist before File.Create can open the temporary file.
        Directory.CreateDirectory(BackupStorageLayout.RootDirectory);
        // History is written before status. The two files are replaced one after the other, not
        // together.
        await WriteAsync(BackupStorageLayout.HistoryPath, history, cancellationToken);
        await WriteAsync(BackupStorageLayout.StatusPath, status, cancellationToken);
    }

    private static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        var json = await File.ReadAllTextAsync(path, cancellationToken);
        // Whitespace-only content loads as default. Malformed JSON makes JsonSerializer throw, and
        // the exception reaches the caller.
        return string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, JsonOptions);
    }

    private static async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        var tempPath = path + ".tmp";
        // The stream is disposed before the move, so the temporary file is closed and fully
        // flushed when it replaces the target.
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken);
        }

        // The target is replaced only after serialization finishes. If serialization throws, the
        // previous file stays as it was.
        File.Move(tempPath, path, true);
    }
}
