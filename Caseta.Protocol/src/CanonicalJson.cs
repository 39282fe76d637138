/*
 * Writes a CommandPayload as compact JSON by hand with a fixed key order: v, action, params,
 * targets, operatorId, nonce, issuedAt, expiresAt. Because the output does not depend on
 * serializer settings, signer and verifier get identical bytes for the same payload.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Caseta.Protocol;

// Computes the exact canonical bytes of a CommandPayload — property order and empty
// targets are part of the signed artifact.
public static class CanonicalJson
{
    public static byte[] Serialize(CommandPayload p)
    {
        var sb = new StringBuilder();
        sb.Append('{');
        sb.Append($"\"v\":{p.Version},");
        sb.Append($"\"action\":{JsonString(p.Action)},");
        sb.Append($"\"params\":{CompactParams(p.Params)},");
        sb.Append("\"targets\":[");
        for (int i = 0; i < p.Targets.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(JsonString(p.Targets[i]));
        }
        sb.Append("],");
        sb.Append($"\"operatorId\":{JsonString(p.OperatorId)},");
        sb.Append($"\"nonce\":{JsonString(p.Nonce)},");
        // Times are converted to UTC and truncated to whole seconds, so sub-second parts of
        // IssuedAt and ExpiresAt do not change the signed bytes.
        sb.Append($"\"issuedAt\":{JsonString(Iso(p.IssuedAt))},");
        sb.Append($"\"expiresAt\":{JsonString(Iso(p.ExpiresAt))}");
        sb.Append('}');
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private static string Iso(DateTimeOffset dt) =>
        dt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static string CompactParams(JsonElement el)
    {
        // A default (Undefined) or null Params is written as {}. Other values are copied with
        // GetRawText, which keeps their spacing as received.
        if (el.ValueKind == JsonValueKind.Undefined || el.ValueKind == JsonValueKind.Null) return "{}";
        return el.GetRawText();
    }

    private static string JsonString(string s) => JsonSerializer.Serialize(s);
}
