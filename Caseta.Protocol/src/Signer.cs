using System.Security.Cryptography;

namespace Caseta.Protocol;

/// <summary>
/// Auth por LLAVES (v2): ECDSA P-256, SHA-256, firma DER, PEM. El servidor
/// firma cada comando mutante con su llave de <b>operador</b>; el agente
/// busca la pública entre sus embebidas (default + opcional del overlay).
/// La privada de operador no vive en cabina.
/// </summary>
public static class Signer
{
    /// <summary>
    /// The DER (RFC 3279) encoding is used rather than the .NET default of fixed-width r||s, for
    /// compatibility with other signers.
    /// </summary>
    private static readonly DSASignatureFormat DerFormat = DSASignatureFormat.Rfc3279DerSequence;

    /// <summary>Firma 'data' con la privada de operador y devuelve la firma DER.</summary>
    public static byte[] SignDer(ECDsa privateKey, byte[] data)
        => privateKey.SignData(data, HashAlgorithmName.SHA256, DerFormat);

    /// <summary>Verifica la firma DER de 'data' con la pública de operador.</summary>
    public static bool VerifyDer(ECDsa publicKey, byte[] data, byte[] derSignature)
        => publicKey.VerifyData(data, derSignature, HashAlgorithmName.SHA256, DerFormat);

    /// <summary>Verifica el comando firmado contra la pública de operador dada.</summary>
    public static bool VerifyCommand(SignedCommand cmd, ECDsa operatorPublicKey)
    {
        // The signature is checked over the canonical re-serialization of Payload. The serializer
        // must produce the same bytes as the signer's.
        var canon = CanonicalJson.Serialize(cmd.Payload);
        // Malformed base64 throws here. Unlike RequestSigner.Verify, nothing here catches it.
        var sig = Convert.FromBase64String(cmd.Sig);
        return VerifyDer(operatorPublicKey, canon, sig);
    }

    public static ECDsa LoadPublicKeyPem(string pem)
    {
        // The caller owns the returned key and must dispose it. ImportFromPem throws on a PEM with
        // no usable key.
        var ec = ECDsa.Create();
        ec.ImportFromPem(pem.AsSpan());
        return ec;
    }

    public static string ExportPublicKeyPem(ECDsa key)
        => key.ExportSubjectPublicKeyInfoPem();
}
