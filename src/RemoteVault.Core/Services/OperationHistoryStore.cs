/*
 * Keeps the recent activity history as an indented JSON array in one file, newest first and capped
 * at 200 entries. LoadAsync reads the file and repairs its sequence numbers. AppendAsync builds on
 * LoadAsync, so every append rewrites the whole file. A file that cannot be read is reported
 * through the snapshot's recovery fields rather than an exception, and while it stays unreadable,
 * appends are dropped so the damaged file is left in place.
 */
using System.Text.Json;

namespace RemoteVault.Core.Services;

public sealed class OperationHistorySnapshot
{
    public IReadOnlyList<OperationHistoryEntry> Entries { get; init; } = Array.Empty<OperationHistoryEntry>();

    public bool NeedsRecovery { get; init; }

    public string RecoveryMessage { get; init; } = string.Empty;

    public string RecoveryFilePath { get; init; } = string.Empty;
}

public sealed class OperationHistoryFileException : Exception
{
    public OperationHistoryFileException(string filePath, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }
}

public sealed class OperationHistoryStore : IOperationHistoryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public async Task<OperationHistorySnapshot> LoadAsync(CancellationToken cancellationToken = default)
    {
        // The directory is created first so that a later SaveEntriesAsync can write into it. A
        // missing file means an empty history, not a recovery case.
        Directory.CreateDirectory(BackupStorageLayout.RootDirectory);

        if (!File.Exists(BackupStorageLayout.OperationHistoryPath))
        {
            return new OperationHistorySnapshot();
        }

        try
        {
            var json = await File.ReadAllTextAsync(BackupStorageLayout.OperationHistoryPath, cancellationToken);
            if (!TryPrepareJson(json, out var normalizedJson, out var recoveryMessage))
            {
                return new OperationHistorySnapshot
                {
                    NeedsRecovery = true,
                    RecoveryMessage = recoveryMessage,
                    RecoveryFilePath = BackupStorageLayout.OperationHistoryPath
                };
            }

            // An object root passes TryPrepareJson but cannot be read as a list, so it ends in the
            // JsonException branch below.
            var entries = JsonSerializer.Deserialize<List<OperationHistoryEntry>>(normalizedJson, JsonOptions) ?? [];
            var normalizedEntries = NormalizeSequences(entries);
            // The renumbered list is written back only when some stored entry lacked a positive
            // sequence, so later loads see stable numbers.
            if (entries.Any(entry => entry.Sequence <= 0))
            {
                await SaveEntriesAsync(normalizedEntries, cancellationToken);
            }

            return new OperationHistorySnapshot
            {
                Entries = normalizedEntries
            };
        }
        catch (JsonException ex)
        {
            return new OperationHistorySnapshot
            {
                NeedsRecovery = true,
                RecoveryMessage = "The recent activity history file is damaged and could not be read. " + ex.Message,
                RecoveryFilePath = BackupStorageLayout.OperationHistoryPath
            };
        }
    }

    public async Task AppendAsync(OperationHistoryEntry entry, CancellationToken cancellationToken = default)
    {
        var snapshot = await LoadAsync(cancellationToken);
        if (snapshot.NeedsRecovery)
        {
            // Keep the damaged file for the recovery the Home page offers; writing now would replace it.
            return;
        }

        var entries = snapshot.Entries.ToList();
        // The next sequence is one past the highest stored value, or 1 for an empty history. The
        // entry is copied with that number, and any Sequence it carried is ignored.
        var sequence = entries.Count == 0 ? 1 : entries.Max(item => item.Sequence) + 1;
        entries.Add(CloneWithSequence(entry, sequence));
        // Keeps the 200 highest sequences. Example: with entries 1..200 stored, adding entry 201
        // drops entry 1.
        await SaveEntriesAsync(entries
            .OrderByDescending(item => item.Sequence)
            .Take(200)
            .ToList(), cancellationToken);
    }

    public async Task ResetAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(BackupStorageLayout.RootDirectory);
        await SaveEntriesAsync([], cancellationToken);
    }

    private static bool TryPrepareJson(string json, out string normalizedJson, out string recoveryMessage)
    {
        normalizedJson = string.Empty;
        recoveryMessage = string.Empty;

        if (string.IsNullOrEmpty(json))
        {
            recoveryMessage = "The recent activity history file is empty.";
            return false;
        }

        var span = json.AsSpan();
        var index = 0;

        // Skips whitespace, byte order marks, zero-width spaces and NUL characters before the
        // first JSON token. Text made only of these counts as empty.
        while (index < span.Length && (char.IsWhiteSpace(span[index]) || span[index] == '\uFEFF' || span[index] == '\u200B' || span[index] == '\0'))
        {
            index++;
        }

        if (index >= span.Length)
        {
            recoveryMessage = "The recent activity history file is empty.";
            return false;
        }

        // Only text whose first real character opens an array or object is passed on, with the
        // leading characters removed; anything else is reported as damaged.
        switch (span[index])
        {
            case '[':
            case '{':
                normalizedJson = span[index..].ToString();
                return true;
            default:
                recoveryMessage = "The recent activity history file is damaged and could not be read.";
                return false;
        }
    }

    private static List<OperationHistoryEntry> NormalizeSequences(List<OperationHistoryEntry> entries)
    {
        if (entries.Count == 0)
        {
            return entries;
        }

        // Entries without a positive sequence get numbers counting down from the entry count, in
        // file order. Example: sequences [0, 0, 7] become 3, 2 and 7, returned as 7, 3, 2.
        var nextFallbackSequence = entries.Count;
        return entries
            .Select(entry => entry.Sequence > 0
                ? entry
                : CloneWithSequence(entry, nextFallbackSequence--))
            .OrderByDescending(entry => entry.Sequence)
            .ToList();
    }

    /// <summary>
    /// Entries are init-only, so changing the sequence means building a copy with every other field
    /// carried over.
    /// </summary>
    private static OperationHistoryEntry CloneWithSequence(OperationHistoryEntry entry, long sequence)
    {
        return new OperationHistoryEntry
        {
            Sequence = sequence,
            TimestampUtc = entry.TimestampUtc,
            Category = entry.Category,
            Action = entry.Action,
            Status = entry.Status,
            Summary = entry.Summary,
            Source = entry.Source,
            Target = entry.Target,
            Provider = entry.Provider,
            TotalCount = entry.TotalCount,
            SuccessCount = entry.SuccessCount,
            FailedCount = entry.FailedCount,
            Detail = entry.Detail
        };
    }

    private static async Task SaveEntriesAsync(IReadOnlyList<OperationHistoryEntry> entries, CancellationToken cancellationToken)
    {
        // Serializes into a side file and then moves it over the history file, so a failed write
        // leaves a .tmp file rather than a half-written history. The directory must already exist.
        var tempPath = BackupStorageLayout.OperationHistoryPath + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, entries, JsonOptions, cancellationToken);
        }

        File.Move(tempPath, BackupStorageLayout.OperationHistoryPath, true);
    }
}
