using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Caseta.Protocol;

namespace Caseta.Agent;

/// <summary>
/// Las ANCLAS de confianza del agente compiladas en el binario: la raíz pública de
/// recuperación, la huella del certificado de firma de código, los datos de RustDesk
/// y las claves públicas de operador (de sesión y críticas).
/// </summary>
public static class TrustAnchors
{
    /// <summary>
    /// La raíz pública de recuperación, embebida en el binario: con ella se verifica
    /// el conjunto de claves de operador firmado, sin reemplazar el ancla de fábrica.
    /// </summary>
    public const string RecoveryRootPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJBXsNSMBHYNs7lFyhq0XoCFNqAVZ
        5bmv8nd6OyWK1YzD79DoPCJbvLo5MTOOu/+Z8EwBHjWB+de4kRBuRz3IAw==
        -----END PUBLIC KEY-----
        """;
    /// <summary>SHA-256 del certificado de firma de código incrustado.</summary>
    public const string CodeSigningCertSha256 =
        "59033B345C71141F882CCDB2349EA0E3BA7C3F3D334214E6E02110C7E71EDAE3";

    /// <summary>Recurso incrustado con el certificado de firma de código.</summary>
    private const string CertResource = "caseta-codesign.cer";

    /// <summary>Huella SHA-256 del RustDesk.</summary>
    public const string RustDeskSha256 =
        "eaedeb0088e687bf46f7c46a9c6ea5493ce51f3134dfd6acbedb47b5b9136274";
    public const string RustDeskHost = "203.0.113.10";
    public const string RustDeskKey = "pG+qAqsampn+DFh3LHEoTsQwn22xaFV15kUTYpePdKg=";

    /// <summary>
    /// Claves de operador vigentes: el conjunto firmado guardado en AgentState si
    /// verifica con la raíz de recuperación; si no, las ancladas en el binario.
    /// </summary>
    public static OperatorKeys EffectiveKeys(AgentState st)
        => OperatorTrust.Effective(st.SignedOperatorSetJson, RecoveryRootPem, Anchored);

    /// <summary>Lo ANCLADO en el binario (sin nada leído de AgentState).</summary>
    public static OperatorKeys Anchored => new(SessionPems, CriticalPems);

    /// <summary>
    /// Texto con el estado de confianza: de dónde salen las claves de operador y
    /// cuántas hay de cada tipo.
    /// </summary>
    public static string DescribirConfianza(AgentState st)
    {
        // This is the same resolution as EffectiveKeys. gestionado is true only when the stored
        // signed set verified against the recovery root.
        var e = OperatorTrust.Effective(st.SignedOperatorSetJson, RecoveryRootPem, Anchored, out bool gestionado);
        // There are three cases: the signed set verified; nothing is stored; or something is
        // stored but didn't verify, in which case the anchored keys are used.
        string fuente = gestionado ? $"conjunto firmado por la raíz v{st.OperatorSetVersion}"
            : st.SignedOperatorSetJson is null ? "claves ancladas en el binario"
            : "claves ancladas en el binario (el conjunto guardado NO verifica con la raíz: se ignora)";
        // Sin clave crítica, las operaciones críticas se rechazan: se deja visible aquí.
        string critica = e.CriticalPems.Count == 0
            ? " — SIN clave crítica: update/pantalla/reinicio/baja se rechazan" : "";
        // Example output: "Confianza: claves ancladas en el binario (1 de sesión, 1 crítica/s)."
        return $"Confianza: {fuente} ({e.SessionPems.Count} de sesión, {e.CriticalPems.Count} crítica/s){critica}.";
    }

    /// <summary>
    /// El certificado de firma de código incrustado, solo si su SHA-256 coincide con
    /// el anclado.
    /// </summary>
    public static X509Certificate2 CodeSigningCertificate()
    {
        // A missing resource throws. There is no fallback certificate.
        using var s = typeof(TrustAnchors).Assembly.GetManifestResourceStream(CertResource)
            ?? throw new InvalidOperationException("falta el recurso incrustado " + CertResource);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        byte[] raw = ms.ToArray();
        // Si el recurso no es bit a bit el anclado, no hay certificado.
        string h = Convert.ToHexString(SHA256.HashData(raw));
        // Convert.ToHexString produces uppercase. The case-insensitive comparison lets the
        // anchored constant be written in either case.
        if (!string.Equals(h, CodeSigningCertSha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException(
                "el certificado incrustado no es el anclado (SHA-256 " + h + ")");
        // The certificate is loaded from the same bytes that were hashed, so the bytes checked are
        // exactly the bytes returned.
        return X509CertificateLoader.LoadCertificate(raw);
    }

    /// <summary>
    /// Claves PÚBLICAS (SPKI, PEM) de operador que pueden abrir una SESIÓN de soporte.
    /// </summary>
    public static readonly IReadOnlyList<string> SessionPems = new[]
    {
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbwKn0lyjiQptIIw/4Fdid68WwwX/
        edukGAcfTEjQStUg0T65RPG24Ba48368v6ZV3gyPxT06hzrWvrtg620lOQ==
        -----END PUBLIC KEY-----
        """,
    };
    /// <summary>Claves PÚBLICAS (SPKI, PEM) de operador para las operaciones CRÍTICAS.</summary>
    public static readonly IReadOnlyList<string> CriticalPems = new[]
    {
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0L0622Le2/JkptDn2OMfdUBqbnHi
        9of+/sPdR5e+6rN7/iI1z3fEVxQc+3N2ymw4xH8WQtgrqVcRpr7HAieWEg==
        -----END PUBLIC KEY-----
        """,
    };
}
