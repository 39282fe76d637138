using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Caseta.Protocol;

/// <summary>
/// Respuesta sellada (v2): cifrado asimétrico extremo a extremo con la llave
/// PÚBLICA de <b>reply</b> del operador. El agente genera un par efímero
/// P-256, deriva la clave con ECDH + HKDF-SHA256 (salt vacío) y cifra con
/// AEAD AES-256-GCM (aad vacío). Solo el operador con la privada de reply
/// descifra; ni el administrador ni la laptop autorizante leen el resultado.
/// </summary>
public sealed record SealedReply
{
    [JsonPropertyName("epk")] public required string Epk { get; init; }          // SPKI b64
    [JsonPropertyName("nonce")] public required string Nonce { get; init; }      // 12 bytes b64
    [JsonPropertyName("ct")] public required string Ciphertext { get; init; }    // ciphertext||tag(16) b64
}

public static class SealedReplyCodec
{
    private const int TagSize = 16;
    /// <summary>
    /// The HKDF info label separates this key derivation from other uses of the same shared secret.
    /// It must match the decrypting side.
    /// </summary>
    private static readonly byte[] Info = Encoding.UTF8.GetBytes("caseta-reply-v1");

    public static SealedReply Seal(string replyKeySpkiBase64, string plaintext)
    {
        // The curve is taken from the imported SPKI, so an operator key on another curve makes the
        // ECDH derivation fail.
        using var opPub = ECDiffieHellman.Create();
        opPub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(replyKeySpkiBase64), out _);

        // A fresh ephemeral pair is made for every reply. Its public half travels as Epk, which is
        // what lets the operator derive the same key.
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var key = DeriveKey(eph, opPub.PublicKey);

        // The 12-byte random nonce is safe to use because each ephemeral key encrypts exactly one
        // message.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var pt = Encoding.UTF8.GetBytes(plaintext);
        var ct = new byte[pt.Length];
        var tag = new byte[TagSize];

        using (var gcm = new AesGcm(key, TagSize))
            // aad = b"" (idéntico al cliente estático y a server.js).
            gcm.Encrypt(nonce, pt, ct, tag, associatedData: null);

        return new SealedReply
        {
            Epk = Convert.ToBase64String(eph.ExportSubjectPublicKeyInfo()),
            Nonce = Convert.ToBase64String(nonce),
            Ciphertext = Convert.ToBase64String(ct.Concat(tag).ToArray()),
        };
    }

    /// <summary>Descifra con la llave privada de reply (lo hace el operador).</summary>
    public static string Open(ECDiffieHellman replyPrivateKey, SealedReply sealedReply)
    {
        using var epk = ECDiffieHellman.Create();
        epk.ImportSubjectPublicKeyInfo(Convert.FromBase64String(sealedReply.Epk), out _);
        var key = DeriveKey(replyPrivateKey, epk.PublicKey);

        var blob = Convert.FromBase64String(sealedReply.Ciphertext);
        // A blob shorter than 16 bytes cannot hold a tag. A blob of exactly 16 bytes decrypts to
        // an empty string.
        if (blob.Length < TagSize) throw new CryptographicException("respuesta cifrada demasiado corta");
        var ct = blob[..^TagSize];
        var tag = blob[^TagSize..];
        var pt = new byte[ct.Length];

        using var gcm = new AesGcm(key, TagSize);
        // Decrypt throws if the tag, nonce or key does not match. Nothing partial is returned.
        gcm.Decrypt(Convert.FromBase64String(sealedReply.Nonce), ct, tag, pt);
        return Encoding.UTF8.GetString(pt);
    }

    private static byte[] DeriveKey(ECDiffieHellman own, ECDiffieHellmanPublicKey other)
    {
        var shared = own.DeriveRawSecretAgreement(other);
        // This derives 32 bytes, which gives an AES-256 key. The empty salt and the Info label
        // must match on both ends.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, Array.Empty<byte>(), Info);
    }
}
