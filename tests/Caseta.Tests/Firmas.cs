/*
 * Builds a SignedCommand for tests: a payload with one target, a fresh Guid nonce and five minutes
 * of validity by default, whose canonical JSON is signed with the given key, with the DER
 * signature stored as base64 in Sig.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Caseta.Protocol;

namespace Caseta.Tests;

/// <summary>Órdenes firmadas como las firma el operador, con claves hechas por la prueba.</summary>
static class Firmas
{
    public static ECDsa Clave() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static SignedCommand Orden(ECDsa clave, string accion, object parametros, string destino,
                                      DateTimeOffset? emitida = null, TimeSpan? vigencia = null)
    {
        // A test can set emitida ten minutes in the past with the default five-minute vigencia to
        // get a command that has already expired.
        var desde = emitida ?? DateTimeOffset.UtcNow;
        var payload = new CommandPayload
        {
            Version = 1, Action = accion, Params = JsonSerializer.SerializeToElement(parametros),
            Targets = [destino], OperatorId = "prueba", Nonce = Guid.NewGuid().ToString(),
            IssuedAt = desde, ExpiresAt = desde + (vigencia ?? TimeSpan.FromMinutes(5)),
        };
        return new SignedCommand { Payload = payload, Sig = Convert.ToBase64String(Signer.SignDer(clave, CanonicalJson.Serialize(payload))) };
    }
}
