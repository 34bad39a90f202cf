/*
 * Data shapes for the restore flow. RestoreWorkerEnvelope and its nested RestoreWorkerPayload are
 * the JSON form of one event, and attributes pin the envelope's top-level keys to lowercase names.
 * RestoreWorkerEvent carries the same fields, but its Payload starts as an empty instance rather
 * than null. RestoreVersionItem describes one restorable version. RestoreOperationResult gathers
 * the counts, destination, version items and debug text of a finished operation.
 */
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteVault.Core.Services;

public sealed class RestoreBaseEntry
{
    /// <summary>
    /// The attributes pin these PascalCase keys, so a camelCase or other naming policy on the
    /// serializer options cannot rename them.
    /// </summary>
    [JsonPropertyName("Display")]
    public string Display { get; init; } = string.Empty;

    [JsonPropertyName("LocalPath")]
    public string LocalPath { get; init; } = string.Empty;

    [JsonPropertyName("SubFolder")]
    public string SubFolder { get; init; } = string.Empty;
}

public sealed class RestoreWorkerEnvelope
{
    [JsonPropertyName("event")]
    public string EventName { get; init; } = string.Empty;

    [JsonPropertyName("payload")]
    public RestoreWorkerPayload? Payload { get; init; }

    [JsonPropertyName("ok")]
    public bool? Ok { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>
    /// The counts are nullable, so a missing key stays null and can be told apart from an explicit
    /// zero.
    /// </summary>
    [JsonPropertyName("success")]
    public int? Success { get; init; }

    [JsonPropertyName("failed")]
    public int? Failed { get; init; }

    [JsonPropertyName("total")]
    public int? Total { get; init; }

    [JsonPropertyName("destination")]
    public string? Destination { get; init; }

    [JsonPropertyName("debug")]
    public string? Debug { get; init; }
}

public sealed class RestoreWorkerPayload
{
    /// <summary>
    /// These properties have no attributes, so their keys follow whatever naming policy and case
    /// rules the serializer options use.
    /// </summary>
    public string? Remote { get; init; }

    public string? Local { get; init; }

    public string? Line { get; init; }

    public double? Percent { get; init; }

    public int? Index { get; init; }

    public int? Total { get; init; }

    public IReadOnlyList<RestoreVersionItem>? Items { get; init; }
}

public sealed class RestoreVersionItem
{
    public string Name { get; init; } = string.Empty;

    public string VersionName { get; init; } = string.Empty;

    public string DateTime { get; init; } = string.Empty;

    public int? SizeKb { get; init; }

    public bool IsCurrent { get; init; }

    /// <summary>
    /// Defaults to "s3" whenever no value is set.
    /// </summary>
    public string Kind { get; init; } = "s3";

    public string? VersionId { get; init; }
}

public sealed class RestoreWorkerEvent
{
    public string EventName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty payload, unlike the envelope, so readers can access payload fields
    /// without a null check.
    /// </summary>
    public RestoreWorkerPayload Payload { get; init; } = new();

    public bool? Ok { get; init; }

    public string? Message { get; init; }

    public int? Success { get; init; }

    public int? Failed { get; init; }

    public int? Total { get; init; }

    public string? Destination { get; init; }

    public string? Debug { get; init; }
}

public sealed class RestoreOperationResult
{
    public bool IsSuccess { get; init; }

    public int ExitCode { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<RestoreVersionItem> VersionItems { get; init; } = Array.Empty<RestoreVersionItem>();

    public int SuccessCount { get; init; }

    public int FailedCount { get; init; }

    public int TotalCount { get; init; }

    public string? DestinationPath { get; init; }

    public string? DebugText { get; init; }
}
