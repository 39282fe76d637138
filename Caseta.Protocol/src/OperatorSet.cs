using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Caseta.Protocol;

/// <summary>
/// Conjunto de claves de operador que el AGENTE respeta (v2 — el agente no
/// compara contra las huellas de la laptop: "por obra y gracia" de la huella
/// desaparecen las limitaciones del hard-coded).
///
/// La raíz offline firma el conjunto canónico; el agente guarda el ÚLTIMO
/// conjunto verificado y a falta de uno usa el ANCLA de instalación
/// (Operators.Defaults). Hay que firmar un conjunto al crear la root.
/// </summary>
public sealed record OperatorSet
{
    /// <summary>
    /// Version is what the agent compares against the stored anti-rollback version. An update is
    /// accepted only when this number is strictly greater than that version.
    /// </summary>
    [JsonPropertyName("v")] public required int Version { get; init; }
    [JsonPropertyName("session")] public required IReadOnlyList<string> SessionPems { get; init; }
    [JsonPropertyName("critical")] public required IReadOnlyList<string> CriticalPems { get; init; }
    [JsonPropertyName("issuedAt")] public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>
    /// The PEM lists are handed over as they are. Only Canonical re-encodes them, so the signature
    /// covers the key material and not the PEM text.
    /// </summary>
    public OperatorKeys ToKeys() => new(SessionPems, CriticalPems);
}

/// <summary>Conjunto firmado en .credentials.json (campo "operators").</summary>
public sealed record SignedOperatorSet
{
    [JsonPropertyName("set")] public required OperatorSet Set { get; init; }
    [JsonPropertyName("sig")] public required string Sig { get; init; }
}

public static class OperatorSetCodec
{
    /// <summary>
    /// Forma canónica byte a byte (idéntica en server.js de la laptop, el
    /// agente y los tests): las llaves son SPKI en base64 (DER, sin
    /// envolvente PEM).
    /// </summary>
    public static byte[] Canonical(OperatorSet s)
    {
        // Any change to the line order, the separators or the prefix changes the signed bytes.
        // Every existing signature would then stop verifying, and the other implementations would
        // have to change in step.
        var sb = new StringBuilder();
        sb.Append("caseta-opset-v1\n");
        sb.Append(s.Version).Append('\n');
        // The timestamp is cut to whole seconds in UTC. Two IssuedAt values that differ only below
        // one second therefore produce the same canonical bytes.
        sb.Append(RequestSigner.Iso(s.IssuedAt)).Append('\n');
        // Each PEM is re-exported as base64 SPKI, so differences in PEM line wrapping do not
        // affect the signature. The list order is kept as given, so reordering the keys needs a
        // new signature.
        sb.Append("session:").Append(string.Join(',', s.SessionPems.Select(SpkiBase64))).Append('\n');
        sb.Append("critical:").Append(string.Join(',', s.CriticalPems.Select(SpkiBase64)));
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public static SignedOperatorSet Sign(OperatorSet s, ECDsa rootPrivateKey) =>
        new() { Set = s, Sig = Convert.ToBase64String(Signer.SignDer(rootPrivateKey, Canonical(s))) };

    /// <summary>
    /// Verifica la firma con la llave RAÍZ (ancla de instalación). Sin
    /// llaves críticas en el conjunto = inválido (no se acepta un conjunto
    /// incapaz de reabilitar).
    /// </summary>
    public static bool Verify(SignedOperatorSet signed, string rootPublicPem)
    {
        try
        {
            // A set with no critical keys is rejected before the signature is even checked.
            if (signed.Set.CriticalPems.Count == 0) return false;
            // A malformed root PEM or signature throws, and the catch below turns that into false.
            using var root = Signer.LoadPublicKeyPem(rootPublicPem);
            return Signer.VerifyDer(root, Canonical(signed.Set),
                                    Convert.FromBase64String(signed.Sig));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    private static string SpkiBase64(string pem)
    {
        // A PEM that cannot be loaded throws here. Verify catches that and treats the set as
        // invalid.
        using var k = Signer.LoadPublicKeyPem(pem);
        return Convert.ToBase64String(k.ExportSubjectPublicKeyInfo());
    }
}
