/*
 * JSON request shapes for restore operations. One request object carries a command name, the
 * config path and optional fields, with task and file item types nested inside it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteVault.Core.Services;

public sealed class RestoreOperationRequest
{
    /// <summary>
    /// JSON names are fixed by JsonPropertyName, so the camelCase keys stay the same if the C#
    /// property names change.
    /// </summary>
    [JsonPropertyName("command")]
    public string Command { get; init; } = string.Empty;

    [JsonPropertyName("configPath")]
    public string ConfigPath { get; init; } = string.Empty;

    /// <summary>
    /// Every property from here on is nullable, and any field absent from the JSON stays null.
    /// </summary>
    [JsonPropertyName("tasks")]
    public IReadOnlyList<RestoreTaskRequest>? Tasks { get; init; }

    [JsonPropertyName("parentRemotePath")]
    public string? ParentRemotePath { get; init; }

    [JsonPropertyName("filename")]
    public string? FileName { get; init; }

    [JsonPropertyName("destinationRoot")]
    public string? DestinationRoot { get; init; }

    [JsonPropertyName("rootRemote")]
    public string? RootRemote { get; init; }

    [JsonPropertyName("versionName")]
    public string? VersionName { get; init; }

    [JsonPropertyName("versionId")]
    public string? VersionId { get; init; }

    [JsonPropertyName("dateTime")]
    public string? DateTime { get; init; }

    [JsonPropertyName("isCurrent")]
    public bool? IsCurrent { get; init; }

    [JsonPropertyName("cutoffTimestamp")]
    public string? CutoffTimestamp { get; init; }

    [JsonPropertyName("folderRemotes")]
    public IReadOnlyList<string>? FolderRemotes { get; init; }

    [JsonPropertyName("fileItems")]
    public IReadOnlyList<RestoreTimestampFileItem>? FileItems { get; init; }

    [JsonPropertyName("baseEntry")]
    public RestoreBaseEntry? BaseEntry { get; init; }
}

public sealed class RestoreTaskRequest
{
    [JsonPropertyName("remoteItemPath")]
    public string RemoteItemPath { get; init; } = string.Empty;

    [JsonPropertyName("localTarget")]
    public string LocalTarget { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to false when the key is absent from the JSON.
    /// </summary>
    [JsonPropertyName("isDirectory")]
    public bool IsDirectory { get; init; }
}

/// <summary>
/// Unlike the other types, this one maps to snake_case keys such as parent_remote and rel_relpath.
/// </summary>
public sealed class RestoreTimestampFileItem
{
    [JsonPropertyName("parent_remote")]
    public string ParentRemote { get; init; } = string.Empty;

    [JsonPropertyName("filename")]
    public string FileName { get; init; } = string.Empty;

    [JsonPropertyName("rel_relpath")]
    public string RelativePath { get; init; } = string.Empty;
}
