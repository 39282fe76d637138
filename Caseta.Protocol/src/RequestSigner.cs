using System.Security.Cryptography;
using System.Text;

namespace Caseta.Protocol;

/// <summary>
/// Firma de peticiones del OPERADOR hacia un agente (v2 — volatilidad
/// eliminada: las llaves mandan, no las huellas). El servidor firma cada
/// petición mutante con la llave de <b>sesión</b>; el agente verifica contra
/// su conjunto vigente (firmado por la raíz o el ancla de instalación).
///
/// Canónico (byte a byte):
///   "caseta-req-v0\n" + METODO + "\n" + PATH + "\n" + TIMESTAMP_ISO + "\n" + SHA256b64(body)
/// </summary>
public static class RequestSigner
{
    public const string OperatorHeader  = "X-Caseta-Operator";
    public const string TimestampHeader = "X-Caseta-Timestamp";
    public const string SignatureHeader = "X-Caseta-Signature";

    /// <summary>
    /// A request is accepted when its timestamp is within ±120 s of the agent's clock. Within that
    /// window the same signed request can be replayed.
    /// </summary>
    public static readonly TimeSpan MaxSkew = TimeSpan.FromSeconds(120);

    public static byte[] CanonicalRequest(string method, string path, string timestampIso, byte[] body)
    {
        // The body is signed through its hash, so an empty body still contributes the SHA-256 of
        // zero bytes.
        var bodyHash = Convert.ToBase64String(SHA256.HashData(body));
        var sb = new StringBuilder();
        sb.Append("caseta-req-v0\n");
        // The method is uppercased, so "post" and "POST" sign the same bytes. The path is used
        // exactly as given.
        sb.Append(method.ToUpperInvariant()).Append('\n');
        sb.Append(path).Append('\n');
        // The timestamp string from the header is signed verbatim, not in a re-formatted form.
        // Both sides must send identical text.
        sb.Append(timestampIso).Append('\n');
        sb.Append(bodyHash);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public static string Iso(DateTimeOffset dt) =>
        // Formato canónico estable: segundos enteros en UTC.
        dt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    /// <summary>Verifica la firma del operador; falso ante cualquier duda.</summary>
    public static bool Verify(ECDsa operatorPublicKey, string method, string path,
                              string timestampIso, byte[] body, string signatureBase64,
                              DateTimeOffset now)
    {
        // TryParse accepts many formats and uses the local zone when none is given. The signature
        // still binds the exact string.
        if (!DateTimeOffset.TryParse(timestampIso, out var ts)) return false;
        // Math.Abs makes the window symmetric: a timestamp 121 s in the past or in the future both
        // fail.
        if (Math.Abs((now - ts).TotalSeconds) > MaxSkew.TotalSeconds) return false;
        try
        {
            var canon = CanonicalRequest(method, path, timestampIso, body);
            var sig = Convert.FromBase64String(signatureBase64);
            return Signer.VerifyDer(operatorPublicKey, canon, sig);
        }
        catch { return false; }
    }
}
