/*
 * Builds and checks a device's signed hello. Canonical joins a fixed tag, the device id, the
 * connection id and the timestamp with newlines into UTF-8 bytes. Sign returns a Base64 DER
 * signature over those bytes. Verify rebuilds the same bytes and checks them against the device's
 * PEM public key, first rejecting timestamps more than 15 minutes off in either direction.
 */
using System.Security.Cryptography;
using System.Text;

namespace Caseta.Protocol;

//   Canonical: "caseta-hello-v1\n<deviceId>\n<connectionId>\n<timestampIso>"
public static class AgentHello
{
    public static readonly TimeSpan MaxSkew = TimeSpan.FromMinutes(15);

    public static byte[] Canonical(string deviceId, string connectionId, string timestampIso) =>
        Encoding.UTF8.GetBytes($"caseta-hello-v1\n{deviceId}\n{connectionId}\n{timestampIso}");

    public static string Sign(ECDsa deviceKey, string deviceId, string connectionId, string timestampIso) =>
        Convert.ToBase64String(Signer.SignDer(deviceKey, Canonical(deviceId, connectionId, timestampIso)));

    public static bool Verify(string devicePublicPem, string deviceId, string connectionId,
                              string timestampIso, string signatureBase64, DateTimeOffset now)
    {
        if (!DateTimeOffset.TryParse(timestampIso, out var ts)) return false;
        if ((now - ts).Duration() > MaxSkew) return false;
        try
        {
            using var pub = Signer.LoadPublicKeyPem(devicePublicPem);
            // The signed bytes use the caller's timestamp text as given, not the parsed value, so
            // any reformatting of that string breaks the signature.
            var canonical = Canonical(deviceId, connectionId, timestampIso);
            var sig = Convert.FromBase64String(signatureBase64);
            return Signer.VerifyDer(pub, canonical, sig);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        { return false; }
    }
}
