/*
 * Record a device sends back for a job, holding the job and device ids, a state string, optional
 * JSON data or error text, and the finish time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Caseta.Protocol;

public sealed record CommandResult
{
    [JsonPropertyName("jobId")] public required string JobId { get; init; }
    [JsonPropertyName("deviceId")] public required string DeviceId { get; init; }
    [JsonPropertyName("state")] public required string State { get; init; }
    [JsonPropertyName("data")] public JsonElement? Data { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    [JsonPropertyName("finishedAt")] public required DateTimeOffset FinishedAt { get; init; }
}
