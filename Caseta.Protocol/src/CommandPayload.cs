/*
 * Defines the wire shapes for a command. CommandPayload holds the fields that CanonicalJson turns
 * into signed bytes, and SignedCommand pairs it with the signature string Sig.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Caseta.Protocol;

public sealed record CommandPayload
{
    /// <summary>
    /// Version is not required, so it is 0 when absent.
    /// </summary>
    [JsonPropertyName("v")] public int Version { get; init; }
    [JsonPropertyName("action")] public required string Action { get; init; }
    /// <summary>
    /// Params is not required and stays default when absent, and CanonicalJson then writes it as
    /// {}.
    /// </summary>
    [JsonPropertyName("params")] public JsonElement Params { get; init; }
    [JsonPropertyName("targets")] public required IReadOnlyList<string> Targets { get; init; }
    [JsonPropertyName("operatorId")] public required string OperatorId { get; init; }
    [JsonPropertyName("nonce")] public required string Nonce { get; init; }
    [JsonPropertyName("issuedAt")] public required DateTimeOffset IssuedAt { get; init; }
    [JsonPropertyName("expiresAt")] public required DateTimeOffset ExpiresAt { get; init; }
}

public sealed record SignedCommand
{
    [JsonPropertyName("payload")] public required CommandPayload Payload { get; init; }
    [JsonPropertyName("sig")] public required string Sig { get; init; }
}
